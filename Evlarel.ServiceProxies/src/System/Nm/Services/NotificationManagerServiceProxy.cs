/*
 * Forwards notification management calls to a remote INotificationManagerService through
 * RemotingProxyBase. One group of methods registers and unregisters notification names and sends
 * notifications. Another maps between names and uint ids, and between payload type names and
 * ushort ids. The rest list ids by status, fetch registration details and read a count of
 * submitted notifications. Each method builds parallel TagInfo and value arrays, adds a return
 * tag, wraps them in a CallMessage and passes it to Invoke with its own number, 1 through 11 in
 * declaration order. Ids returned by RegisterNotification or GetNotificationNameId are what the
 * id-taking methods expect.
 */
namespace Evlarel.System.Nm.Services
{
	public class NotificationManagerServiceProxy : global::Ade.CommonRemoting.Services.RemotingProxyBase, global::Evlarel.System.Nm.Services.INotificationManagerService
	{
		/// <summary>
		/// The interface type and the "Evlarel" string are handed to the base class, which binds the
		/// proxy to the matching remote service.
		/// </summary>
		public NotificationManagerServiceProxy() : base(typeof(global::Evlarel.System.Nm.Services.INotificationManagerService), "Evlarel")
		{
		}

		/// <summary>
		/// Registers a notification name and returns a uint id, which is what SendNotification,
		/// UnregisterNotification, GetNotificationName and GetNotificationRegistration take as
		/// notificationNameId.
		/// </summary>
		public uint RegisterNotification(string notificationName, string senderName, global::Evlarel.System.Nm.Services.Severity severity, string payloadTypeName)
		{
			// The fourth slot starts as null and is filled two lines below, so the array holds
			// four tags by the time the CallMessage is built.
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Enum, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(global::Evlarel.System.Nm.Services.Severity), false), null };
			// Severity is tagged as an enum whose values travel as Byte, unlike FileSystemError,
			// which uses Int32.
			mParameterTags[2].ElementTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Byte, global::Ade.CommonRemoting.AdeMarshalType.Value, null, false);
			mParameterTags[3] = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false);
			object[] mParameterValues = new object[4];
			mParameterValues[0] = notificationName;
			mParameterValues[1] = senderName;
			mParameterValues[2] = severity;
			// Value order must match tag order: name, sender, severity, payload type name.
			mParameterValues[3] = payloadTypeName;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 1; the uint id is unboxed from ReturnValue, so a null result throws
			// NullReferenceException.
			return (uint)this.Invoke(callMessage, 1).ReturnValue;
		}

		public void UnregisterNotification(uint notificationNameId)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false) };
			object[] mParameterValues = new object[1];
			mParameterValues[0] = notificationNameId;
			// A void call still needs a return tag, here CoreType.Void with typeof(void).
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Void, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(void), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 2; whatever Invoke returns is discarded because there is no value to
			// hand back.
			this.Invoke(callMessage, 2);
		}

		public ulong SendNotification(uint notificationNameId, global::System.DateTime timestamp, object[] payload)
		{
			// The payload is tagged as an array marshalled by reference, and the timestamp as a
			// DateTime value.
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.DateTime, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(global::System.DateTime), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Array, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(object[]), false) };
			// The payload's element tag types each entry as an object reference, so the array may
			// hold values of mixed types.
			mParameterTags[2].ElementTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.ObjectReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(object), false);
			object[] mParameterValues = new object[3];
			mParameterValues[0] = notificationNameId;
			mParameterValues[1] = timestamp;
			mParameterValues[2] = payload;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt64, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(ulong), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 3; the result is a ulong, for example 42UL, unboxed from ReturnValue.
			return (ulong)this.Invoke(callMessage, 3).ReturnValue;
		}

		public string GetNotificationName(uint notificationNameId)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false) };
			object[] mParameterValues = new object[1];
			mParameterValues[0] = notificationNameId;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 4; the cast to string is a reference conversion, so a null ReturnValue
			// comes back as null instead of throwing.
			return (string)this.Invoke(callMessage, 4).ReturnValue;
		}

		public uint GetNotificationNameId(string notificationName)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false) };
			object[] mParameterValues = new object[1];
			mParameterValues[0] = notificationName;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 5, the inverse lookup of GetNotificationName; the uint result is
			// unboxed, so null throws.
			return (uint)this.Invoke(callMessage, 5).ReturnValue;
		}

		public uint[] GetNotificationNameIdsByStatus(global::Evlarel.System.Nm.Services.NotificationRegistrationStatus status)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Enum, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(global::Evlarel.System.Nm.Services.NotificationRegistrationStatus), false) };
			// NotificationRegistrationStatus is, like Severity, described as an enum carried as
			// Byte.
			mParameterTags[0].ElementTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Byte, global::Ade.CommonRemoting.AdeMarshalType.Value, null, false);
			object[] mParameterValues = new object[1];
			mParameterValues[0] = status;
			// The uint array result is tagged as marshalled by value, while the payload array sent
			// by SendNotification is tagged by reference.
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Array, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint[]), false);
			mReturnValueTag.ElementTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 6; the cast to uint[] passes a null ReturnValue through as null.
			return (uint[])this.Invoke(callMessage, 6).ReturnValue;
		}

		public uint[] GetAllKnownNotificationNameIds()
		{
			// The call takes no arguments, so both arrays are empty but still passed, because
			// CallMessage always receives a tag array and a value array.
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[0];
			object[] mParameterValues = new object[0];
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Array, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint[]), false);
			mReturnValueTag.ElementTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 7; it uses the same uint array return description as
			// GetNotificationNameIdsByStatus.
			return (uint[])this.Invoke(callMessage, 7).ReturnValue;
		}

		public global::Evlarel.System.Nm.Services.NotificationRegistrationInfo GetNotificationRegistration(uint notificationNameId)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false) };
			object[] mParameterValues = new object[1];
			mParameterValues[0] = notificationNameId;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.ObjectValue, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(global::Evlarel.System.Nm.Services.NotificationRegistrationInfo), false);
			// The registration details come back as an object passed by value, and its tag records
			// a count of six fields.
			mReturnValueTag.FieldCount = 6;
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 8; the result is cast directly to NotificationRegistrationInfo.
			return (global::Evlarel.System.Nm.Services.NotificationRegistrationInfo)this.Invoke(callMessage, 8).ReturnValue;
		}

		public ushort GetPayloadTypeId(string payloadTypeName)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false) };
			object[] mParameterValues = new object[1];
			mParameterValues[0] = payloadTypeName;
			// Payload type ids are 16-bit, so the result is tagged UInt16 and unboxed as ushort,
			// not uint.
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt16, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(ushort), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 9; a null ReturnValue throws on unboxing.
			return (ushort)this.Invoke(callMessage, 9).ReturnValue;
		}

		public string GetPayloadTypeName(ushort payloadTypeId)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt16, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(ushort), false) };
			object[] mParameterValues = new object[1];
			mParameterValues[0] = payloadTypeId;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 10, the inverse of GetPayloadTypeId; a null result passes through as
			// null.
			return (string)this.Invoke(callMessage, 10).ReturnValue;
		}

		public ulong GetNumberOfSubmittedNotifications()
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[0];
			object[] mParameterValues = new object[0];
			// No arguments are sent, only a UInt64 return tag.
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt64, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(ulong), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Call number 11, the highest in this proxy; the ulong count is unboxed from
			// ReturnValue.
			return (ulong)this.Invoke(callMessage, 11).ReturnValue;
		}

	}
}
