/*
 * Registers notifications by name, sender, severity and payload type name, and sends them by the
 * uint id that registration returns, with a timestamp and an object array payload. The Get methods
 * map names and payload types to ids and back.
 */
using System;

namespace Evlarel.System.Nm.Services
{
	public interface INotificationManagerService
	{
		uint RegisterNotification(string notificationName, string senderName, Severity severity, string payloadTypeName);
		void UnregisterNotification(uint notificationNameId);
		ulong SendNotification(uint notificationNameId, DateTime timestamp, object[] payload);
		string GetNotificationName(uint notificationNameId);
		uint GetNotificationNameId(string notificationName);
		uint[] GetNotificationNameIdsByStatus(NotificationRegistrationStatus status);
		uint[] GetAllKnownNotificationNameIds();
		NotificationRegistrationInfo GetNotificationRegistration(uint notificationNameId);
		/// <summary>
		/// Payload type ids are ushort, while notification name ids are uint.
		/// </summary>
		ushort GetPayloadTypeId(string payloadTypeName);
		string GetPayloadTypeName(ushort payloadTypeId);
		ulong GetNumberOfSubmittedNotifications();
	}

	public enum Severity : byte { }

	public enum NotificationRegistrationStatus : byte { }

	public struct NotificationRegistrationInfo
	{
		public uint NotificationNameId;
		public string NotificationName;
		public string SenderName;
		public Severity Severity;
		public string PayloadTypeName;
		public NotificationRegistrationStatus Status;
	}
}
