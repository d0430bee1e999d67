using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Properties;
using Iec61131.Engineering.Prototypes.Variables;

using System.Iec61131Lib;
using Evlarel.Iec.Alarms;
using System.Diagnostics;

namespace Evlarel.Iec.Alarms.Internal
{
	/// <summary>
	/// Base for the alarm blocks; each method forwards unchanged to the single AlarmServer and
	/// returns its status, where 0 is treated as success by the callers.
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
	
	internal class Debug
	{
		/// <summary>
		/// Calls and their argument evaluation are removed entirely unless DEBUG is defined.
		/// </summary>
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
			// The shared empty string is built once before any block can pass it to the alarm
			// manager.
			AlarmServer.EmptyString.ctor();
		}
		
		private static AlarmServer instance = null;

		/// <summary>
		/// Lazily created on first use with no locking; it relies on all callers running in the
		/// same task.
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

		/// <summary>
		/// Shared by all blocks for unused string arguments; anything written into it through a ref
		/// parameter would be seen by every later call.
		/// </summary>
		public static IecString80 EmptyString;
		private Stopwatch stopwatch = new Stopwatch();

		private AlarmServer()
		{
		}

		public int SendAddAlarm(ref ALM_STATE state, ref Any parameter)
		{
			// Marks the time of the latest outgoing request; every send resets it.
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

		/// <summary>
		/// Reads only, so it does not restart the stopwatch.
		/// </summary>
		public int GetAckConfRequest(ref IecStringEx alarmId, ref ALM_ACK_CONF_REQUEST request)
		{
			return NativeAlarmManager.GetAckConfRequest(ref alarmId, ref request);
		}
	}
	
	/// <summary>
	/// Bodies are placeholders; calls are bound to the runtime's native implementation.
	/// </summary>
	[Eclr.NativeAttribute]
	public class NativeAlarmManager
	{
		public static int SendAddAlarm(ref ALM_STATE state, ref Any parameter)
		{
			return 0;
		}

		public static int SendStateChange(ref ALM_STATE state, ref Any parameter)
		{
			return 0;
		}
		
		public static int SendAcknowledge(ref IecStringEx alarmId, ref IecStringEx comment,
		                                                ref IecStringEx language, ref IecStringEx user)
		{
			return 0;
		}
		
		public static int SendConfirm(ref IecStringEx alarmId, ref IecStringEx comment,
		                                            ref IecStringEx language, ref IecStringEx user)
		{
			return 0;
		}
		
		public static int GetAckConfRequest(ref IecStringEx alarmId, ref ALM_ACK_CONF_REQUEST request)
		{
			return 0;
		}
	}
}
