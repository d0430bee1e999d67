// Stand-in for the controller firmware's notification manager: the notification names registered
// (ids from 1, a name keeps its id after it is unregistered), the payload type names they carry
// (ids from 1) and the notifications sent to registered names. An unknown id or name gives 0 or null.
using System;
using System.Collections.Generic;
using System.Linq;
using Evlarel.System.Nm.Services;

namespace DeviceStub
{
    public class NotificationManagerService : INotificationManagerService
    {
        public const NotificationRegistrationStatus Registered = (NotificationRegistrationStatus)1, Unregistered = (NotificationRegistrationStatus)2;
        private readonly List<NotificationRegistrationInfo> names = new List<NotificationRegistrationInfo>();
        private readonly List<string> payloadTypes = new List<string>();
        /// <summary>The notifications sent: name id, time stamp and payload.</summary>
        public readonly List<Tuple<uint, DateTime, object[]>> Sent = new List<Tuple<uint, DateTime, object[]>>();

        public uint RegisterNotification(string notificationName, string senderName, Severity severity, string payloadTypeName)
        {
            lock (names)
            {
                uint id = GetNotificationNameId(notificationName);
                if (id == 0) { names.Add(default(NotificationRegistrationInfo)); id = (uint)names.Count; }
                if (GetPayloadTypeId(payloadTypeName) == 0) payloadTypes.Add(payloadTypeName);
                names[(int)id - 1] = new NotificationRegistrationInfo { NotificationNameId = id, NotificationName = notificationName, SenderName = senderName,
                    Severity = severity, PayloadTypeName = payloadTypeName, Status = Registered };
                return id;
            }
        }

        public void UnregisterNotification(uint notificationNameId)
        {
            lock (names)
            {
                NotificationRegistrationInfo info = GetNotificationRegistration(notificationNameId);
                info.Status = Unregistered;
                if (info.NotificationNameId != 0) names[(int)notificationNameId - 1] = info;
            }
        }

        /// <summary>Sends to a registered name; the number of the notification, 0 when not sent.</summary>
        public ulong SendNotification(uint notificationNameId, DateTime timestamp, object[] payload)
        {
            lock (names)
            {
                if (GetNotificationRegistration(notificationNameId).Status != Registered) return 0;
                Sent.Add(Tuple.Create(notificationNameId, timestamp, payload));
                return (ulong)Sent.Count;
            }
        }

        public string GetNotificationName(uint notificationNameId) { return GetNotificationRegistration(notificationNameId).NotificationName; }

        public uint GetNotificationNameId(string notificationName) { lock (names) return (uint)(names.FindIndex(n => n.NotificationName == notificationName) + 1); }

        public uint[] GetNotificationNameIdsByStatus(NotificationRegistrationStatus status)
        {
            lock (names) return names.Where(n => n.Status == status).Select(n => n.NotificationNameId).ToArray();
        }

        public uint[] GetAllKnownNotificationNameIds() { lock (names) return names.Select(n => n.NotificationNameId).ToArray(); }

        public NotificationRegistrationInfo GetNotificationRegistration(uint notificationNameId)
        {
            lock (names) return notificationNameId >= 1 && notificationNameId <= names.Count ? names[(int)notificationNameId - 1] : default(NotificationRegistrationInfo);
        }

        public ushort GetPayloadTypeId(string payloadTypeName) { lock (names) return (ushort)(payloadTypes.IndexOf(payloadTypeName) + 1); }

        public string GetPayloadTypeName(ushort payloadTypeId) { lock (names) return payloadTypeId >= 1 && payloadTypeId <= payloadTypes.Count ? payloadTypes[payloadTypeId - 1] : null; }

        public ulong GetNumberOfSubmittedNotifications() { lock (names) return (ulong)Sent.Count; }
    }
}
