/*
 * Implements cyclic IEC 61131 alarm function blocks over a shared ALM_STATE record. ALM_REGISTER
 * or ALM_REGISTER_PARAM fills the record and registers it under its ALARM_ID. ALM_ALARM or
 * ALM_ALARM_PARAM then tracks ACTIVE on that same record, sending each change to the alarm
 * manager. ALM_ACK and ALM_CONF leave acknowledge or confirm requests under an ALARM_ID; the alarm
 * block holding that record picks them up on its next cycle. Every call goes through AlarmBase to
 * AlarmServer.Instance, and a result of 0 is read as success and shown as DONE.
 */
using System.Runtime.InteropServices;
using System.Iec61131Lib;

using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Properties;
using Iec61131.Engineering.Prototypes.Constants;
using Iec61131.Engineering.Prototypes.Variables;

using Eclr;

using Evlarel.Iec.Alarms.Internal;

namespace Evlarel.Iec.Alarms
{
	#region ALM_ALARM_PARAM
	/// <summary>
	/// Same cycle as ALM_ALARM, except that PARAMETERS is an in/out of this instance and goes to
	/// the alarm manager with each state change, instead of a static shared by all instances.
	/// </summary>
	[FunctionBlockAttribute]
	public class ALM_ALARM_PARAM : AlarmBase
	{
		/// <summary>
		/// Must point at the same ALM_STATE that a register block filled, because requests are
		/// looked up by the ALARM_ID stored in it; this block reads and writes the record every
		/// cycle.
		/// </summary>
		[InOutAttribute]
		[DataTypeAttribute("ALM_STATE")]
		public unsafe ALM_STATE* ALARM;
		
		[InOutAttribute]
		[DataTypeAttribute("ANY")]
		public Any PARAMETERS;
		
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool ACTIVE;
		
		[InputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 MESSAGE;
		
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool AUTO_ACK;
		
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool AUTO_CONF;
		
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool RESET;
		
		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool DONE;
		
		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool RETAIN_STATE;
		
		[InitializationAttribute]
		public void __Init()
		{
			this.MESSAGE.ctor();
			// Sets LANG's maximum length to 10 and constructs COMMENT and USER before
			// GetAckConfRequest first copies into them.
			this.AckConfRequest.Init();
		}
		
		[ExecutionAttribute]
		public unsafe void __Process()
		{
			// DONE is passed in and returned unchanged on cycles with nothing to send, so it keeps
			// its last value; the three private fields carry edge and pending state from one cycle
			// to the next.
			this.DONE = AlarmProcess.Process(this, this.ALARM, this.ACTIVE, ref this.MESSAGE, this.AUTO_ACK, this.AUTO_CONF,
				this.RESET, ref this.oldRESET, ref this.sendEvent, ref this.AckConfRequest, ref PARAMETERS, this.DONE);
			// The native manager writes RETAIN_STATE into the record on each accepted state
			// change, so this output follows the last change that the manager accepted.
			this.RETAIN_STATE = this.ALARM->RETAIN_STATE;
		}
		
		public ALM_ALARM_PARAM()
		{
		}
		
		/// <summary>
		/// RESET from the previous cycle, for detecting a rising edge.
		/// </summary>
		private bool oldRESET;
		/// <summary>
		/// True while a change is waiting to be accepted by the alarm manager; it stays set across
		/// cycles until a send returns 0.
		/// </summary>
		private bool sendEvent;
		
		/// <summary>
		/// Receives the pending acknowledge or confirm request on every cycle; it only matters when
		/// one of its flags is set.
		/// </summary>
		private ALM_ACK_CONF_REQUEST AckConfRequest;
	}
	#endregion
	
	#region AlarmProcess
	/// <summary>
	/// The cycles that ALM_ALARM and ALM_ALARM_PARAM, and ALM_REGISTER and ALM_REGISTER_PARAM, share.
	/// </summary>
	internal static class AlarmProcess
	{
		/// <summary>
		/// The cycle of ALM_ALARM and ALM_ALARM_PARAM, which differ only in where their PARAMETERS live.
		/// Returns DONE.
		/// </summary>
		internal static unsafe bool Process(AlarmBase block, ALM_STATE* alarm, bool active, ref IecString80 message, bool autoAck, bool autoConf,
			bool reset, ref bool oldReset, ref bool sendEvent, ref ALM_ACK_CONF_REQUEST request, ref Any parameters, bool done)
		{
			// ACTIVE is compared with the alarm's own ACTIVE_STATE: a raised alarm carries MESSAGE and
			// waits for an acknowledge and a confirm, unless AUTO_ACK / AUTO_CONF answer them at once.
			if (active != alarm->ACTIVE_STATE)
			{
				// On a falling ACTIVE only the flag changes, so ACKED_STATE and CONFIRMED_STATE
				// keep whatever is still outstanding from the raise.
				alarm->ACTIVE_STATE = active;
				if (active == true)
				{
					IecStringEx.Copy(ref message.s, ref alarm->MESSAGE.s);
					// Example: AUTO_ACK false and AUTO_CONF true give ACKED false and CONFIRMED
					// true, so the alarm stays retained until it is acknowledged even after ACTIVE
					// falls.
					alarm->ACKED_STATE = autoAck;
					alarm->CONFIRMED_STATE = autoConf;
				}
				sendEvent = true;
			}
			
			// A rising RESET answers what is outstanding, as an acknowledge and a confirm together.
			if (reset == true && oldReset == false)
			{
				// A chained assignment: all three fields become true.
				alarm->ACKED_STATE = alarm->CONFIRMED_STATE = sendEvent = true;
			}
			
			// A request from ALM_ACK / ALM_CONF is handed over once; its comment, language and user
			// go into the alarm's record.
			if (block.GetAckConfRequest(ref alarm->ALARM_ID.s, ref request) == 0
				&& (request.ACK_REQUESTED == true || request.CONF_REQUESTED == true))
			{
				// OR-ing means a request never clears a state; an acknowledge on an already
				// acknowledged alarm still sets sendEvent and records the comment.
				alarm->ACKED_STATE |= request.ACK_REQUESTED;
				alarm->CONFIRMED_STATE |= request.CONF_REQUESTED;
				IecStringEx.Copy(ref request.COMMENT.s, ref alarm->COMMENT.s);
				IecStringEx.Copy(ref request.LANG.s, ref alarm->LANG.s);
				IecStringEx.Copy(ref request.USER.s, ref alarm->USER.s);
				sendEvent = true;
			}
			
			// A change is sent again on every cycle until the alarm manager returns 0 (DONE), e.g.
			// while the alarm is not registered yet.
			if (sendEvent == true)
			{
				// Passes the caller's record itself, so the time stamps and RETAIN_STATE written
				// by the manager land in ALARM.
				done = block.SendStateChange(ref *alarm, ref parameters) == 0;
				
				if (done == true)
					sendEvent = false;
			}
			
			// Updated last, so a RESET held true for many cycles counts as one edge.
			oldReset = reset;
			// When the last attempted send failed, DONE stays false through idle cycles until a
			// later send succeeds.
			return done;
		}
		
		/// <summary>
		/// The cycle of ALM_REGISTER and ALM_REGISTER_PARAM, which differ only in where their PARAMETERS live.
		/// Returns DONE.
		/// </summary>
		internal static unsafe bool Register(AlarmBase block, ALM_STATE* alarm, bool execute, ref bool oldExecute, ref IecString80 alarmId,
			ref IecString80 alarmType, short severity, ref bool sendEvent, ref Any parameters, bool done)
		{
			// A rising EXECUTE starts the alarm's record afresh with ALARM_ID, ALARM_TYPE and
			// SEVERITY and registers it, sent again each cycle until the alarm manager returns 0
			// (DONE); a falling EXECUTE clears DONE and drops a pending registration, as in ALM_ACK.
			if (execute == true && oldExecute == false)
			{
				// Init sets SEVERITY to 500 and ACKED and CONFIRMED to true; SEVERITY is
				// overwritten just below. It does not touch ACTIVE_STATE, SUPPRESSED_STATE,
				// RETAIN_STATE or the time stamps.
				alarm->Init();
				IecStringEx.Copy(ref alarmId.s, ref alarm->ALARM_ID.s);
				IecStringEx.Copy(ref alarmType.s, ref alarm->ALARM_TYPE.s);
				alarm->SEVERITY = severity;
				sendEvent = true;
			}
			else if (execute == false && oldExecute == true)
			{
				done = false;
				sendEvent = false;
			}
			
			if (sendEvent == true)
			{
				// The native manager stores the entry under ALARM_ID and replaces any entry with
				// the same ID, together with its pending request.
				done = block.SendAddAlarm(ref *alarm, ref parameters) == 0;
				
				if (done == true)
					sendEvent = false;
			}
			
			// Stored after the send so that the next cycle sees only a real change of EXECUTE as
			// an edge.
			oldExecute = execute;
			return done;
		}
	}
	#endregion
	
	#region ALM_CONF
	/// <summary>
	/// A rising EXECUTE asks the alarm manager to confirm the alarm named by ALARM_ID, retrying
	/// every cycle until the call returns 0; a falling EXECUTE clears DONE and drops the pending
	/// send.
	/// </summary>
	[FunctionBlockAttribute]
	public class ALM_CONF : AlarmBase
	{
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool EXECUTE;
		
		[InputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 ALARM_ID;
		
		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool DONE;
		
		[InitializationAttribute]
		public void __Init()
		{
		}
		
		[ExecutionAttribute]
		public void __Process()
		{
			if (this.EXECUTE == true && this.oldEXECUTE == false)
			{
				this.sendEvent = true;
			}
			else if (this.EXECUTE == false && this.oldEXECUTE == true)
			{
				this.DONE = false;
				this.sendEvent = false;
			}
			
			if (this.sendEvent == true)
			{
				// Comment, language and user are sent as the shared empty string; the native
				// manager returns 0 only for a registered ALARM_ID.
				this.DONE = SendConfirm(ref this.ALARM_ID.s, ref AlarmServer.EmptyString.s,
												  ref AlarmServer.EmptyString.s, ref AlarmServer.EmptyString.s) == 0;
				
				if(DONE == true)
					this.sendEvent = false;
			}
			
			this.oldEXECUTE = EXECUTE;
		}
		
		public ALM_CONF()
		{
			this.ALARM_ID.ctor();
		}
		
		private bool oldEXECUTE;
		private bool sendEvent;
	}
	#endregion
	
	#region ALM_ALARM
	/// <summary>
	/// PARAMETERS here is a private static and never written, so every ALM_ALARM sends the same
	/// value.
	/// </summary>
	[FunctionBlockAttribute]
	public class ALM_ALARM : AlarmBase
	{
		[InOutAttribute]
		[DataTypeAttribute("ALM_STATE")]
		public unsafe ALM_STATE* ALARM;
		
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool ACTIVE;
		
		[InputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 MESSAGE;
		
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool AUTO_ACK;
		
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool AUTO_CONF;
		
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool RESET;
		
		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool DONE;
		
		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool RETAIN_STATE;
		
		[InitializationAttribute]
		public void __Init()
		{
			this.MESSAGE.ctor();
			this.AckConfRequest.Init();
		}
		
		[ExecutionAttribute]
		public unsafe void __Process()
		{
			this.DONE = AlarmProcess.Process(this, this.ALARM, this.ACTIVE, ref this.MESSAGE, this.AUTO_ACK, this.AUTO_CONF,
				this.RESET, ref this.oldRESET, ref this.sendEvent, ref this.AckConfRequest, ref PARAMETERS, this.DONE);
			this.RETAIN_STATE = this.ALARM->RETAIN_STATE;
		}
		
		/// <summary>
		/// Static: one value shared by all ALM_ALARM instances.
		/// </summary>
		private static Any PARAMETERS;
		
		public ALM_ALARM()
		{
		}
		
		private bool oldRESET;
		private bool sendEvent;
		
		private ALM_ACK_CONF_REQUEST AckConfRequest;
	}
	#endregion
	
	#region ALM_REGISTER_PARAM
	/// <summary>
	/// Same as ALM_REGISTER, but the PARAMETERS sent with the registration come from the caller
	/// through an in/out.
	/// </summary>
	[FunctionBlockAttribute]
	public class ALM_REGISTER_PARAM : AlarmBase
	{
		[InOutAttribute]
		[DataTypeAttribute("ALM_STATE")]
		public unsafe ALM_STATE* ALARM;
		
		[InOutAttribute]
		[DataTypeAttribute("ANY")]
		public Any PARAMETERS;
		
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool EXECUTE;
		
		[InputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 ALARM_ID;
		
		[InputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 ALARM_TYPE;
		
		[InputAttribute]
		[DataTypeAttribute("INT")]
		public short SEVERITY;
		
		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool DONE;
		
		[InitializationAttribute]
		public void __Init()
		{
			this.ALARM_ID.ctor();
			this.ALARM_TYPE.ctor();
		}
		
		[ExecutionAttribute]
		public unsafe void __Process()
		{
			this.DONE = AlarmProcess.Register(this, this.ALARM, this.EXECUTE, ref this.oldEXECUTE, ref this.ALARM_ID, ref this.ALARM_TYPE,
				this.SEVERITY, ref this.sendEvent, ref PARAMETERS, this.DONE);
		}
		
		public ALM_REGISTER_PARAM()
		{
		}
		
		private bool oldEXECUTE;
		private bool sendEvent;
		
	}
	#endregion
	
	#region ALM_REGISTER
	/// <summary>
	/// Registers an alarm with a shared static Parameter that no shown code writes.
	/// </summary>
	[FunctionBlockAttribute]
	public class ALM_REGISTER : AlarmBase
	{
		[InOutAttribute]
		[DataTypeAttribute("ALM_STATE")]
		public unsafe ALM_STATE* ALARM;
		
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool EXECUTE;
		
		[InputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 ALARM_ID;
		
		[InputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 ALARM_TYPE;
		
		[InputAttribute]
		[DataTypeAttribute("INT")]
		public short SEVERITY;
		
		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool DONE;
		
		[InitializationAttribute]
		public void __Init()
		{
			this.ALARM_ID.ctor();
			this.ALARM_TYPE.ctor();
		}
		
		[ExecutionAttribute]
		public unsafe void __Process()
		{
			this.DONE = AlarmProcess.Register(this, this.ALARM, this.EXECUTE, ref this.oldEXECUTE, ref this.ALARM_ID, ref this.ALARM_TYPE,
				this.SEVERITY, ref this.sendEvent, ref Parameter, this.DONE);
		}
		
		/// <summary>
		/// Static: one value shared by all ALM_REGISTER instances.
		/// </summary>
		private static Any Parameter;
		
		public ALM_REGISTER()
		{
		}
		
		private bool oldEXECUTE;
		private bool sendEvent;
		
	}
	#endregion
	
	#region ALM_ACK
	/// <summary>
	/// Mirrors ALM_CONF but sends an acknowledge; the request waits in the manager until the
	/// matching alarm block fetches it.
	/// </summary>
	[FunctionBlockAttribute]
	public class ALM_ACK : AlarmBase
	{
		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool EXECUTE;
		
		[InputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 ALARM_ID;
		
		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool DONE;
		
		[InitializationAttribute]
		public void __Init()
		{
			this.ALARM_ID.ctor();
		}
		
		[ExecutionAttribute]
		public void __Process()
		{
			if (this.EXECUTE == true && this.oldEXECUTE == false)
			{
				this.sendEvent = true;
			}
			else if (this.EXECUTE == false && this.oldEXECUTE == true)
			{
				this.DONE = false;
				this.sendEvent = false;
			}
			
			if (this.sendEvent == true)
			{
				// Succeeds only for a registered ALARM_ID; the request sets the alarm's Ack flag,
				// which the alarm block then ORs into ACKED_STATE.
				DONE = SendAcknowledge(ref ALARM_ID.s, ref AlarmServer.EmptyString.s,
												     ref AlarmServer.EmptyString.s, ref AlarmServer.EmptyString.s) == 0;
				
				if (DONE == true)
					this.sendEvent = false;
			}
			
			this.oldEXECUTE = EXECUTE;
		}
		
		public ALM_ACK()
		{
		}
		
		private bool oldEXECUTE;
		private bool sendEvent;
	}
	#endregion
	
	#region ALM_DATA_TYPES
	
	/// <summary>
	/// An IecStringEx placed at offset 0 in a 16-byte block, so the struct is the same size
	/// wherever it is embedded.
	/// </summary>
	[StringAttribute(10), Native]
	[StructLayout(LayoutKind.Explicit, Size = 16)]
	public struct ALM_STR10
	{
		[FieldOffset(0)]
		public IecStringEx s;
		
		[Managed, InitializationAttribute]
		public void Init()
		{
			// Limits the string to 10 characters; this must run before the string is used, as the
			// Init methods of ALM_STATE and ALM_ACK_CONF_REQUEST do.
			this.s.maximumLength = 10;
		}
	}
	
	/// <summary>
	/// The alarm record shared by the register and alarm blocks; the *_CHANGED fields hold
	/// nanoseconds since 1970 as stamped by the native manager.
	/// </summary>
	[StructureAttribute, Native]
	public struct ALM_STATE
	{
		[DataTypeAttribute("LDATE_AND_TIME")]
		public long ACTIVE_CHANGED;
		
		[DataTypeAttribute("LDATE_AND_TIME")]
		public long ACKED_CHANGED;
		
		[DataTypeAttribute("LDATE_AND_TIME")]
		public long CONFIRMED_CHANGED;
		
		[DataTypeAttribute("LDATE_AND_TIME")]
		public long SUPPRESSED_CHANGED;
		
		[DataTypeAttribute("LDATE_AND_TIME")]
		public long RETAIN_CHANGED;
		
		[DataTypeAttribute("LDATE_AND_TIME")]
		public long ALARM_CHANGED;
		
		[DataTypeAttribute("STRING")]
		public IecString80 ALARM_ID;
		
		[DataTypeAttribute("STRING")]
		public IecString80 ALARM_TYPE;
		
		[DataTypeAttribute("STRING")]
		public IecString80 MESSAGE;
		
		[DataTypeAttribute("ALM_STR10")]
		public ALM_STR10 LANG;
		
		[DataTypeAttribute("STRING")]
		public IecString80 COMMENT;
		
		[DataTypeAttribute("STRING")]
		public IecString80 USER;
		
		[DataTypeAttribute("INT")]
		public short SEVERITY;
		
		public bool ACTIVE_STATE;
		public bool ACKED_STATE;
		public bool CONFIRMED_STATE;
		public bool SUPPRESSED_STATE;
		public bool RETAIN_STATE;
		public byte reserved1;
		public short reserved2;
		
		[Managed]
		public void Init()
		{
			this.ALARM_ID.ctor();
			this.ALARM_TYPE.ctor();
			this.MESSAGE.ctor();
			
			this.LANG.Init();
			this.COMMENT.ctor();
			this.USER.ctor();
			
			// Default severity; Register overwrites it straight after calling Init.
			this.SEVERITY = 500;
			
			// With nothing outstanding, RETAIN_STATE = ACTIVE || !ACKED || !CONFIRMED comes out
			// false for an alarm that is not active.
			this.ACKED_STATE     = true;
			this.CONFIRMED_STATE = true;
		}
	}
	
	/// <summary>
	/// Buffer that GetAckConfRequest fills; the two flags say which requests arrived since the last
	/// fetch.
	/// </summary>
	[StructureAttribute, Native]
	public struct ALM_ACK_CONF_REQUEST
	{
		[DataTypeAttribute("ALM_STR10")]
		public ALM_STR10 LANG;
		
		[DataTypeAttribute("STRING")]
		public IecString80 COMMENT;
		
		[DataTypeAttribute("STRING")]
		public IecString80 USER;
		
		public bool ACK_REQUESTED;
		public bool CONF_REQUESTED;
		
		[Managed]
		public void Init()
		{
			this.LANG.Init();
			this.COMMENT.ctor();
			this.USER.ctor();
		}
	}
	#endregion
	
	#region ALM_CUSTOM_ALARM
	/// <summary>
	/// Makes the five alarm manager calls available as user methods; each one forwards straight to
	/// AlarmServer.Instance, and the block's own init and cycle do nothing.
	/// </summary>
	[FunctionBlockAttribute]
	public class ALM_CUSTOM_ALARM
	{
		[InitializationAttribute]
		public void __Init()
		{
		}
		
		[ExecutionAttribute]
		public void __Process()
		{
		}
		
		[UserAttribute]
		public int SendAddAlarm(
					[InputAttribute, DataTypeAttribute("ALM_STATE")] ref ALM_STATE State,
					[InputAttribute, DataTypeAttribute("Any")] ref Any Parameter
					)
		{
			// Returns the manager's status unchanged: 0 on success, nonzero for an unknown alarm
			// where applicable.
			return AlarmServer.Instance.SendAddAlarm(ref State, ref Parameter);
		}
		
		[UserAttribute]
		public int SendStateChange(
					[InputAttribute, DataTypeAttribute("ALM_STATE")] ref ALM_STATE State,
					[InputAttribute, DataTypeAttribute("ANY")] ref Any Parameters
					)
		{
			return AlarmServer.Instance.SendStateChange(ref State, ref Parameters);
		}
			
		[UserAttribute]
		public int SendAcknowledge(
					[InputAttribute, DataTypeAttribute("STRING")] ref IecStringEx AlarmId,
					[InputAttribute, DataTypeAttribute("STRING")] ref IecStringEx Comment,
					[InputAttribute, DataTypeAttribute("STRING")] ref IecStringEx LanguageCode,
					[InputAttribute, DataTypeAttribute("STRING")] ref IecStringEx UserId
					)
		{
			return AlarmServer.Instance.SendAcknowledge(ref AlarmId, ref Comment, ref LanguageCode, ref UserId);
		}
			
		[UserAttribute]
		public int SendConfirm(
					[InputAttribute, DataTypeAttribute("STRING")] ref IecStringEx AlarmId,
					[InputAttribute, DataTypeAttribute("STRING")] ref IecStringEx Comment,
					[InputAttribute, DataTypeAttribute("STRING")] ref IecStringEx LanguageCode,
					[InputAttribute, DataTypeAttribute("STRING")] ref IecStringEx UserId
					)
		{
			return AlarmServer.Instance.SendConfirm(ref AlarmId, ref Comment, ref LanguageCode, ref UserId);
		}
			
		[UserAttribute]
		public int GetAckConfRequest(
					[InputAttribute, DataTypeAttribute("STRING")] ref IecStringEx AlarmId,
					[InputAttribute, DataTypeAttribute("ALM_ACK_CONF_REQUEST")] ref ALM_ACK_CONF_REQUEST AckConfRequest
					)
		{
			// Fetching clears the pending flags in the manager, so a request taken here is no
			// longer seen by the alarm block.
			return AlarmServer.Instance.GetAckConfRequest(ref AlarmId, ref AckConfRequest);
		}
	}
	#endregion
}
