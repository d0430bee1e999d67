/*
 * Routes the alarm blocks' calls to an in-memory alarm table. AlarmBase and the singleton
 * AlarmServer only forward calls to the static NativeAlarmManager. NativeAlarmManager keeps a
 * dictionary keyed by ALARM_ID that must first be filled by SendAddAlarm. SendAcknowledge and
 * SendConfirm set pending flags on an entry, and GetAckConfRequest hands those flags over and
 * clears them. SendStateChange stamps change times into the caller's record and keeps a copy as
 * the baseline for the next comparison.
 */
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Properties;
using Iec61131.Engineering.Prototypes.Variables;

using System.Iec61131Lib;
using Evlarel.Iec.Alarms;
using System.Diagnostics;

namespace Evlarel.Iec.Alarms.Internal
{
	/// <summary>
	/// Holds no state; blocks inherit it so that their cycles can call the manager directly.
	/// </summary>
	public class AlarmBase
	{
		public int SendAddAlarm(ref ALM_STATE State, ref Any Parameter)
		{
			return AlarmServer.Instance.SendAddAlarm(ref State, ref Parameter);
		}
		
		public int SendStateChange(ref ALM_STATE State, ref Any Parameters)
		{
			return AlarmServer.Instance.SendStateChange(ref State, ref Parameters);
		}
		
		public int SendAcknowledge(ref IecStringEx AlarmId, ref IecStringEx Comment, ref IecStringEx LanguageCode, ref IecStringEx UserId)
		{
			return AlarmServer.Instance.SendAcknowledge(ref AlarmId, ref Comment, ref LanguageCode, ref UserId);
		}
		
		public int SendConfirm(ref IecStringEx AlarmId, ref IecStringEx Comment, ref IecStringEx LanguageCode, ref IecStringEx UserId)
		{
			return AlarmServer.Instance.SendConfirm(ref AlarmId, ref Comment, ref LanguageCode, ref UserId);
		}
		
		public int GetAckConfRequest(ref IecStringEx AlarmId, ref ALM_ACK_CONF_REQUEST AckConfRequest)
		{
			return AlarmServer.Instance.GetAckConfRequest(ref AlarmId, ref AckConfRequest);
		}
	}
	
	/// <summary>
	/// Because of Conditional("DEBUG"), calls to WriteLine are dropped from builds that do not
	/// define DEBUG.
	/// </summary>
	internal class Debug
	{
		[System.Diagnostics.Conditional("DEBUG")]
		public static void WriteLine(string message)
		{
			Eclr.Log.Debug(message);
		}
	}
	
	
	public class AlarmServer
	{
		static AlarmServer()
		{
			// Constructs the shared empty string before any block can pass it as a comment,
			// language or user.
			AlarmServer.EmptyString.ctor();
		}
		
		private static AlarmServer instance = null;

		/// <summary>
		/// Created on first access and then reused for every later call.
		/// </summary>
		public static AlarmServer Instance
		{
			get
			{
				if(instance == null)
					instance = new AlarmServer();
				
				return instance;
			}
		}

		public static IecString80 EmptyString;
		private Stopwatch stopwatch = new Stopwatch();

		private AlarmServer()
		{
		}

		public int SendAddAlarm(ref ALM_STATE state, ref Any parameter)
		{
			stopwatch.Restart();
			return NativeAlarmManager.SendAddAlarm(ref state, ref parameter);
		}

		public int SendStateChange(ref ALM_STATE state, ref Any parameter)
		{
			stopwatch.Restart();
			return NativeAlarmManager.SendStateChange(ref state, ref parameter);
		}

		public int SendAcknowledge(ref IecStringEx alarmId, ref IecStringEx comment,
			ref IecStringEx languageCode, ref IecStringEx user)
		{
			stopwatch.Restart();
			return NativeAlarmManager.SendAcknowledge(ref alarmId, ref comment,
				ref languageCode, ref user);
		}

		public int SendConfirm(ref IecStringEx alarmId, ref IecStringEx comment,
			ref IecStringEx languageCode, ref IecStringEx user)
		{
			stopwatch.Restart();
			return NativeAlarmManager.SendConfirm(ref alarmId, ref comment,
				ref languageCode, ref user);
		}

		public int GetAckConfRequest(ref IecStringEx alarmId, ref ALM_ACK_CONF_REQUEST request)
		{
			return NativeAlarmManager.GetAckConfRequest(ref alarmId, ref request);
		}
	}
	
	/// <summary>
	/// The runtime's native alarm manager; on this machine an in-memory table of the registered
	/// alarms by ALARM_ID, each with its last state and its pending acknowledge / confirm request.
	/// A nonzero result means an unknown alarm.
	/// </summary>
	[Eclr.NativeAttribute]
	public class NativeAlarmManager
	{
		private class Alarm
		{
			public ALM_STATE State;
			public bool Ack, Conf;
			public string Comment, Language, User;
		}
		
		private static readonly System.Collections.Generic.Dictionary<string, Alarm> alarms = new System.Collections.Generic.Dictionary<string, Alarm>();
		
		public static int SendAddAlarm(ref ALM_STATE state, ref Any parameter)
		{
			// Stores a copy of the record and replaces any earlier entry with this ID, which drops
			// its pending request and its last state; it never fails.
			alarms[state.ALARM_ID.ToString()] = new Alarm { State = state };
			return 0;
		}

		/// <summary>
		/// Stamps the time of every state that changed since the last record (LDATE_AND_TIME, ns
		/// since 1970), derives RETAIN_STATE (active or anything outstanding) and keeps the state.
		/// </summary>
		public static int SendStateChange(ref ALM_STATE state, ref Any parameter)
		{
			Alarm alarm;
			if (!alarms.TryGetValue(state.ALARM_ID.ToString(), out alarm))
				return 1;
			// A tick is 100 ns, so multiplying by 100 gives nanoseconds; for example, 1 s after
			// the epoch is 10,000,000 ticks, or 1,000,000,000 ns.
			long now = (System.DateTime.UtcNow - System.DateTime.UnixEpoch).Ticks * 100;
			// Example: inactive, acknowledged and unconfirmed gives false || false || true, so
			// RETAIN_STATE is true.
			state.RETAIN_STATE = state.ACTIVE_STATE || !state.ACKED_STATE || !state.CONFIRMED_STATE;
			if (state.ACTIVE_STATE != alarm.State.ACTIVE_STATE) state.ACTIVE_CHANGED = now;
			if (state.ACKED_STATE != alarm.State.ACKED_STATE) state.ACKED_CHANGED = now;
			if (state.CONFIRMED_STATE != alarm.State.CONFIRMED_STATE) state.CONFIRMED_CHANGED = now;
			if (state.SUPPRESSED_STATE != alarm.State.SUPPRESSED_STATE) state.SUPPRESSED_CHANGED = now;
			if (state.RETAIN_STATE != alarm.State.RETAIN_STATE) state.RETAIN_CHANGED = now;
			// Stamped on every accepted call, even when no flag changed.
			state.ALARM_CHANGED = now;
			// Keeps a copy that includes the new stamps, as the baseline for the next change.
			alarm.State = state;
			return 0;
		}
		
		public static int SendAcknowledge(ref IecStringEx alarmId, ref IecStringEx comment,
		                                                ref IecStringEx language, ref IecStringEx user)
		{
			return Request(alarmId.ToString(), false, ref comment, ref language, ref user);
		}
		
		public static int SendConfirm(ref IecStringEx alarmId, ref IecStringEx comment,
		                                            ref IecStringEx language, ref IecStringEx user)
		{
			return Request(alarmId.ToString(), true, ref comment, ref language, ref user);
		}
		
		private static int Request(string alarmId, bool confirm, ref IecStringEx comment, ref IecStringEx language, ref IecStringEx user)
		{
			Alarm alarm;
			if (!alarms.TryGetValue(alarmId, out alarm))
				return 1;
			// Flags accumulate until fetched, so an acknowledge and a confirm sent before the next
			// fetch both arrive, while the later call's comment, language and user replace the
			// earlier ones.
			if (confirm) alarm.Conf = true; else alarm.Ack = true;
			alarm.Comment = comment.ToString();
			alarm.Language = language.ToString();
			alarm.User = user.ToString();
			return 0;
		}
		
		/// <summary>
		/// Hands the pending request over once and clears it; with none pending both flags are false.
		/// </summary>
		public static int GetAckConfRequest(ref IecStringEx alarmId, ref ALM_ACK_CONF_REQUEST request)
		{
			Alarm alarm;
			if (!alarms.TryGetValue(alarmId.ToString(), out alarm))
				return 1;
			request.ACK_REQUESTED = alarm.Ack;
			request.CONF_REQUESTED = alarm.Conf;
			IecStringEx.Copy(alarm.Comment, ref request.COMMENT.s);
			IecStringEx.Copy(alarm.Language, ref request.LANG.s);
			IecStringEx.Copy(alarm.User, ref request.USER.s);
			// Clearing the flags makes each request handed over once; the strings are kept and
			// copied again on later fetches.
			alarm.Ack = alarm.Conf = false;
			return 0;
		}
	}
}
