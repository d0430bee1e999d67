/*
 * Receives alarms through an alarm service and copies the alarm information into AINFO, as a
 * cyclically called function block whose service calls run on a separate service thread. Before it
 * accepts requests, StateInit uses the service thread once to switch off automatic alarm
 * acknowledgement and tracks the progress in autoAlarmAckDeactivated. On REQ, StateIdle validates
 * AINFO and the inputs, moves to Waiting and announces the service. ExecuteAsync then receives an
 * alarm, filtered by F_ID in MODE 2, and passes status and data back through transfer fields and
 * serviceExecuted. The results are written in the cycle that sees the flag, and the next cycle
 * resets them and returns to Idle.
 */
using System;
using System.Iec61131Lib;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;

using Ade.CommonRemoting.Services;
using Evlarel.System.Rsc.Services;
using Evlarel.Io.ProfinetStack.Controller.Services;

using Eclr;
using Eclr.Pcos;

using Evlarel.Iec.Profinet.Internal;

namespace Evlarel.Iec.Profinet
{
    [FunctionBlock]
    [NotOverridable]
    public class RECV_ALARM : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool REQ;

        [Input]
        [DataType("INT")]
        public int MODE;

        [Input]
        [DataType("DWORD")]
        public uint F_ID;

        [Input]
        [DataType("INT")]
        public int MLEN;

        [Output]
        [DataType("BOOL")]
        public bool DONE;

        [Output]
        [DataType("BOOL")]
        public bool BUSY;

        [Output]
        [DataType("BOOL")]
        public bool ERROR;

        [Output]
        [DataType("BOOL")]
        public bool NEW;

        [Output]
        [DataType("DWORD")]
        public uint STATUS;

        [Output]
        [DataType("DWORD")]
        public uint ID;

        [Output]
        [DataType("INT")]
        public int LEN;

        [InOut]
        [DataType("ANY")]
        public Any TINFO;

        [InOut]
        [DataType("ANY")]
        public Any AINFO;

        /// <summary>
        /// Last DCG counter value seen; CheckForDcg compares it against the resource each cycle to
        /// detect a change.
        /// </summary>
        private int dcgCounter;
        private AlarmServiceProxy service;

        /// <summary>
        /// Progress code of disabling automatic acknowledgement: 0 means not started, 1 means
        /// requested from the service thread, 2 means done and 3 means failed.
        /// DeactivateAutoAlarmAck reads it, and ExecuteAsync writes 2 or 3.
        /// </summary>
        private byte autoAlarmAckDeactivated;

        /// <summary>
        /// Size of AINFO as reported by Utils.CheckAInfoType; GetInputs requires it to be positive,
        /// and SetOutputs rejects alarm data longer than it.
        /// </summary>
        private int alarmInfoLength;

        private FbState fbState;
        private bool serviceExecuted;

        /// <summary>
        /// Copied from MODE and F_ID in the cycle and read by ExecuteAsync on the service thread;
        /// transferStatus and transferAlarmInfo carry the result back.
        /// </summary>
        private int transferMode;
        private uint transferFId;
        private AlarmInfo transferAlarmInfo;
        private uint transferStatus;

        [Initialization]
        public void __Init()
        {
            fbState = FbState.Init;
            serviceExecuted = false;

            // Storing the current counter here keeps the first __Process call from treating it as
            // a DCG change.
            dcgCounter = Resource.GetDCGCounter();

            service = new AlarmServiceProxy();
        }

        [Execution]
        public void __Process()
        {
            if (CheckForDcg())
            {
                InitAfterDcg();
            }

            switch (fbState)
            {
                case FbState.Init:
                    StateInit();
                    break;

                case FbState.Idle:
                    StateIdle();
                    break;

                case FbState.Waiting:
                    StateWaiting();
                    break;

                case FbState.Done:
                    StateDone();
                    break;

                case FbState.Error:
                    StateError();
                    break;
            }
        }

        ~RECV_ALARM()
        {
        }

        private void StateInit()
        {
            var result = DeactivateAutoAlarmAck();

            // A result of 0 (first call) or 1 (pending) leaves the block in Init, so it polls
            // again every cycle until the service thread has written 2 or 3.
            if (result == 2)
            {
                SetNextState(FbState.Idle);
            }
            else if (result == 3)
            {
                InternalFbError(StatusCode.InitFailed);
                SetNextState(FbState.Error);
            }
        }

        private void StateIdle()
        {
            if (REQ)
            {
                /* Check for valid type */
                if (!Utils.CheckAInfoType(AINFO, ref alarmInfoLength))
                {
                    // Validation errors set ERROR and STATUS but leave the block in Idle, so with
                    // REQ still TRUE the check runs again each cycle.
                    InternalFbError(StatusCode.InvalidType);
                    return;
                }

                if (!GetInputs())
                {
                    // GetInputs accepts only MODE 1 or 2 with a positive MLEN and a positive AINFO
                    // size; anything else reports InvalidValue.
                    InternalFbError(StatusCode.InvalidValue);
                    return;
                }

                // Cleared before the announce so a flag left from the previous alarm cannot end
                // this wait at once.
                serviceExecuted = false;

                // Waiting must be set before announcing because ExecuteAsync stores a received
                // alarm only while it sees Waiting.
                SetNextState(FbState.Waiting);
                BUSY = true;

                ServiceThread.AnnounceService(this);
            }
        }

        private void StateWaiting()
        {
            if (serviceExecuted)
            {
                // The flag stays set here; StateIdle clears it before the next announce.
                SetOutputs(transferStatus);
                SetNextState(FbState.Done);
            }
        }

        private void StateDone()
        {
            // Runs one cycle after the result regardless of REQ, so DONE, NEW, ERROR, LEN and ID
            // hold their values for a single cycle.
            ResetOutputs();
            SetNextState(FbState.Idle);
        }

        /// <summary>
        /// Reached when deactivating auto acknowledgement failed or the service did not initialise;
        /// only a DCG change can leave it.
        /// </summary>
        private void StateError() { }

        private bool CheckForDcg()
        {
            var retVal = false;

            var newDcgCounter = Resource.GetDCGCounter();
            if (newDcgCounter != dcgCounter)
            {
                retVal = true;
                dcgCounter = newDcgCounter;
            }

            return retVal;
        }

        private void InitAfterDcg()
        {
            // StateInit runs again, but autoAlarmAckDeactivated keeps its value, so a block that
            // finished deactivation gets 2 at once and returns to its saved state, with Error
            // becoming Idle. A stored 3 puts it back into Error.
            FbState stateBeforeDcg = fbState;

            StateInit();

            if (fbState != FbState.Error)
            {
                if (stateBeforeDcg == FbState.Error)
                {
                    SetNextState(FbState.Idle);
                }
                else
                {
                    SetNextState(stateBeforeDcg);
                }
            }
        }

        private void SetNextState(FbState state)
        {
            fbState = state;
        }

        private byte DeactivateAutoAlarmAck()
        {
            byte retVal = 0;

            // The code moves to 1 before the announce, so a 2 or 3 written by ExecuteAsync cannot
            // be overwritten by this step.
            switch (autoAlarmAckDeactivated)
            {
                case 0:
                    autoAlarmAckDeactivated = 1;
                    ServiceThread.AnnounceService(this);
                    break;

                case 1:
                case 2:
                case 3:
                    retVal = autoAlarmAckDeactivated;
                    break;
            }

            return retVal;
        }

        private void InternalFbError(StatusCode status)
        {
            // The StatusCode goes straight into STATUS; a nonzero code sets ERROR and clears DONE
            // and NEW.
            SetOutputs((uint)status);
        }

        private bool GetInputs()
        {
            bool retVal = false;

            // MODE 2 filters by F_ID; MODE 1 makes ExecuteAsync pass 0 instead.
            if ((MODE == 1) || (MODE == 2))
            {
                if ((MLEN > 0) && (alarmInfoLength > 0))
                {
                    transferMode = MODE;
                    transferFId = F_ID;
                    retVal = true;
                }
            }

            return retVal;
        }

        private void SetOutputs(uint status)
        {
            BUSY = false;
            STATUS = status;

            /* Check for alarmInfoLength */
            if ((status == 0x0) && transferAlarmInfo.NewAlarmReceived)
            {
                // An alarm longer than MLEN or AINFO reports InvalidLength and returns before
                // DONE, NEW or AINFO are touched; e.g. 20 bytes with MLEN 16 fail even when AINFO
                // holds 32.
                if ((transferAlarmInfo.AlarmInfoItem.Length > MLEN) || (transferAlarmInfo.AlarmInfoItem.Length > alarmInfoLength))
                {
                    ERROR = true;
                    STATUS = (uint)StatusCode.InvalidLength;
                    return;
                }
            }

            /* Set outputs */
            if (status == 0x0)
            {
                DONE = true;

                // Status 0 without a new alarm still sets DONE, with NEW FALSE and LEN and ID left
                // as they were.
                if (transferAlarmInfo.NewAlarmReceived)
                {
                    Utils.CopyAlarmInfoToAny(transferAlarmInfo, AINFO);
                    LEN = transferAlarmInfo.AlarmInfoItem.Length;
                    ID = transferAlarmInfo.Id;
                    NEW = true;
                }
                else
                {
                    NEW = false;
                }
            }
            else
            {
                // Any nonzero status, from the service or from InternalFbError, lands here and
                // leaves AINFO unchanged.
                DONE = false;
                ERROR = true;
                NEW = false;
            }
        }

        private void ResetOutputs()
        {
            DONE = false;
            BUSY = false;
            ERROR = false;
            NEW = false;

            STATUS = 0x0;
            LEN = 0;
            ID = 0;
        }

        public override void SubscribeServices(ServiceManager serviceManager)
        {
            if (serviceManager.IsServiceInitialized(service) == false)
            {
                serviceManager.InitializeService(service);
            }
        }

        public override void ExecuteAsync()
        {
            if (service.IsInitialized())
            {
                // The state tells which call the announce was for: Init means the auto-acknowledge
                // switch requested by DeactivateAutoAlarmAck, and any other state means
                // ReceiveAlarm.
                switch(fbState)
                {
                    case FbState.Init:
                        try
                        {
                            service.EnableAutoAlarmAcknowledge(false);
                            // StateInit reads this code on a later cycle through
                            // DeactivateAutoAlarmAck.
                            autoAlarmAckDeactivated = 2;
                        }
                        catch (Exception e)
                        {
                            autoAlarmAckDeactivated = 3;
                            Log.Error("Could not deactivate auto alarm acknowledge in RALRM: {0}", e);
                        }
                        break;

                    default:
                        {
                            try
                            {
                                AlarmInfo alarmInfo = new AlarmInfo();
                                uint result = 0x0;
                                uint fId = 0x0;

                                // The service receives 0 as the ID unless MODE is 2.
                                if (transferMode == 2)
                                {
                                    fId = transferFId;
                                }

                                result = service.ReceiveAlarm(fId, out alarmInfo);


                                // The result is stored only while Waiting. The data fields are
                                // written before serviceExecuted, so the cycle has both once it
                                // sees the flag.
                                if (fbState == FbState.Waiting)
                                {
                                    transferStatus = result;
                                    transferAlarmInfo = alarmInfo;

                                    serviceExecuted = true;
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("RECV_ALARM Exception: {0}", e);
                                // On an exception, the error outputs and the Done state are
                                // written here on the service thread rather than passed through
                                // the serviceExecuted handshake.
                                InternalFbError(StatusCode.InternalError);
                                SetNextState(FbState.Done);
                            }
                        }
                        break;
                    }
            }
            else
            {
                Log.Error("RECV_ALARM: Failed to subscribe service!");

                InternalFbError(StatusCode.InternalError);
                // A service that failed to initialise puts the block into Error, which only a DCG
                // change can leave.
                SetNextState(FbState.Error);
            }
        }
    }
}
