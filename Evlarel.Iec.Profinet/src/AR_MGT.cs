/*
 * Queries, starts or stops a PROFINET application relation for the station named in STAT_NAME,
 * with the action chosen by CMD. The AR state is returned in RESULT, and a DONE/BUSY/ERROR/STATUS
 * handshake reports completion. Each __Process call checks the resource DCG counter and then runs
 * one step of the state machine. In Idle, STAT_NAME and CMD are validated and copied into transfer
 * fields, and the block is handed to ServiceThread. ExecuteAsync runs CallService on that thread
 * and stores status and AR state only while the block is still Waiting; Waiting then publishes
 * them. Done keeps the outputs until REQ falls.
 */
using System;
using System.Iec61131Lib;
using Eclr;
using Eclr.Pcos;
using Ade.CommonRemoting.Services;
using Evlarel.Io.ProfinetStack.Controller.Services;
using Evlarel.Iec.Profinet.Internal;
using Evlarel.System.Rsc.Services;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;
using IEC61131_3.Runtime;

namespace Evlarel.Iec.Profinet
{
    /// <summary>
    /// Service Function Block to change the state of the application relation.
    /// </summary>
    [NotOverridable]
    [FunctionBlock]
    public class AR_MGT : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool REQ;
        [Input]
        [DataType("DWORD")]
        public uint CMD;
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
        [DataType("DWORD")]
        public uint STATUS;
        [Output]
        [DataType("DWORD")]
        public uint RESULT;
        [InOut]
        [DataType("ANY")]
        public Any STAT_NAME;


        /// <summary>
        /// Destructor, usefull for cleanup code.
        /// </summary>
        ~AR_MGT()
        {
        }


        /// <summary>
        /// Last DCG counter value read from Resource. A different value on a later call triggers
        /// InitAfterDcg.
        /// </summary>
        private int dcgCounter;
        private ArManagementServiceProxy service;
        /// <summary>
        /// Current step of the state machine. ExecuteAsync also writes it from the service thread
        /// when the call fails.
        /// </summary>
        private FbState fbState;

        /// <summary>
        /// Signal from the service thread to the cycle that transferStatus and transferResult hold
        /// a new result.
        /// </summary>
        private bool serviceExecuted;
        /// <summary>
        /// Copies of the inputs taken in GetInputs at request time. ExecuteAsync reads these
        /// fields, not STAT_NAME or CMD.
        /// </summary>
        private String transferStationName;
        private UInt32 transferCmd;
        private UInt32 transferResult;
        private UInt32 transferStatus;

        /// <summary>
        /// Initialization
        /// </summary>
        [Initialization]
        public void __Init()
        {
            fbState = FbState.Init;
            serviceExecuted = false;

            // Storing the current counter here stops the first CheckForDcg from reporting a
            // change.
            dcgCounter = Resource.GetDCGCounter();
            service = new ArManagementServiceProxy();
        }

        /// <summary>
        /// Execution
        /// </summary>
        [Execution]
        public void __Process()
        {
            // DCG handling runs before the dispatch, so the state it restores is processed in this
            // same call.
            if (CheckForDcg())
            {
                InitAfterDcg();
            }

            switch (fbState)
            {
                case FbState.Init: StateInit(); break;
                case FbState.Idle: StateIdle(); break;
                case FbState.Waiting: StateWaiting(); break;
                case FbState.Done: StateDone(); break;
                case FbState.Error: StateError(); break;
            }
        }

        private void StateInit()
        {
            this.SetNextState(FbState.Idle);
        }

        private void StateIdle()
        {
            if (REQ)
            {
                // A wrong STAT_NAME type ends in Done with InvalidType before CMD is looked at.
                if (!Utils.CheckStationNameType(STAT_NAME))
                {
                    InternalFbError(StatusCode.InvalidType);
                    SetNextState(FbState.Done);
                    return;
                }

                if (!GetInputs())
                {
                    // GetInputs fails only for a CMD above 3. The block then goes straight to Done
                    // and the service is not announced.
                    InternalFbError(StatusCode.UnknownCmdCode);
                    SetNextState(FbState.Done);
                    return;
                }

                // Cleared before the announce, so an old flag cannot complete this request.
                serviceExecuted = false;

                BUSY = true;
                // Waiting must be set before the announce, because ExecuteAsync stores its result
                // only while the block is Waiting.
                SetNextState(FbState.Waiting);

                ServiceThread.AnnounceService(this);
            }
        }

        private void StateWaiting()
        {
            if(serviceExecuted)
            {
                // Cleared when the result is taken, so the same result cannot be published twice.
                serviceExecuted = false;
                SetOutputs(transferStatus, transferResult);
                SetNextState(FbState.Done);
            }
        }

        private void StateDone()
        {
            if (!REQ)
            {
                // Outputs stay visible in Done until REQ goes low. Only then are they cleared and
                // a new request accepted.
                ResetOutputs();

                SetNextState(FbState.Idle);
            }
        }

        private void StateError()
        {

        }

        private bool CheckForDcg()
        {
            bool changeDetected = false;

            int newCounter = Resource.GetDCGCounter();
            if (newCounter != dcgCounter)
            {
                changeDetected = true;
                dcgCounter = newCounter;
            }

            return changeDetected;
        }

        /// <summary>
        /// StateInit always sets Idle, so the Error test always passes. A block in Error becomes
        /// Idle with its outputs left as they were; any other state is restored.
        /// </summary>
        private void InitAfterDcg()
        {
            FbState oldFbState = fbState;
            StateInit();

            if (fbState != FbState.Error)
            {
                if (oldFbState == FbState.Error)
                {
                    SetNextState(FbState.Idle);
                    return;
                }

                SetNextState(oldFbState);
                return;
            }
        }

        private void SetNextState(FbState state)
        {
            fbState = state;
        }

        private void InternalFbError(StatusCode status)
        {
            // The AR state is passed as 0, so an internal error also clears RESULT.
            SetOutputs((UInt32)status, 0);
        }

        private bool GetInputs()
        {
            bool valuesValid = true;

            // Commands 0 to 3 are accepted. For example, CMD 2 is accepted and CMD 4 fails. The
            // station name is copied only when the command is accepted.
            if (CMD < 4)
            {
                transferCmd = CMD;
                Utils.CopyStationName(STAT_NAME, ref transferStationName);
            }
            else
            {
                valuesValid = false;
            }

            return valuesValid;
        }

        private void SetOutputs(UInt32 status, UInt32 result)
        {
            // RESULT and STATUS are written for every status, so a failed service call still shows
            // the AR state it returned. DONE and ERROR are always set as a pair, one TRUE and one
            // FALSE.
            BUSY = false;
            RESULT = result;
            STATUS = status;

            if (status != 0)
            {
                DONE = false;
                ERROR = true;
                return;
            }

            DONE = true;
            ERROR = false;
        }

        private void ResetOutputs()
        {
            DONE = false;
            BUSY = false;
            ERROR = false;
            STATUS = 0;
            RESULT = 0;
        }

        /// <summary>
        ///  Method for subscribing to services. Services should be registered in this method.
        /// </summary>
        /// <param name="serviceManager">The ClientServiceManager can be used to register the services.</param>
        public override void SubscribeServices(ServiceManager serviceManager)
        {
            if (!serviceManager.IsServiceInitialized(service))
            {
                serviceManager.InitializeService(service);
            }
        }

        /// <summary>
        ///  Method for executing the service in a separate thread.
        /// </summary>
        public override void ExecuteAsync()
        {
            if (service.IsInitialized())
            {
                try
                {
                    UInt32 status = 0;
                    UInt32 arState = 0;

                    // The call works on local copies taken from the transfer fields at the start
                    // of the run.
                    string iStationName = String.Copy(transferStationName);
                    UInt32 iCmd = transferCmd;

                    status = CallService(iStationName, iCmd, out arState);

                    // A result that arrives after the block has left Waiting is dropped, and
                    // serviceExecuted stays false.
                    if (fbState == FbState.Waiting)
                    {
                        this.transferStatus = status;
                        this.transferResult = arState;
                        this.serviceExecuted = true;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("AR_MGT Exception: {0}", e);
                    InternalFbError(StatusCode.InternalError);
                    // A failing call ends in Done with InternalError, set from the service thread.
                    SetNextState(FbState.Done);
                }
            }
            else
            {
                Log.Error("AR_MGT: Failed to subscribe service!");
                InternalFbError(StatusCode.InternalError);
                // StateError does nothing, so the block stays in Error until a DCG counter change
                // returns it to Idle.
                SetNextState(FbState.Error);
            }
        }

        /// <summary>
        /// Maps the command to a service call. 0 makes no call and returns status 0 with AR state
        /// 0; 1 reads the AR state; 2 starts the AR; 3 stops it. Any other value returns
        /// UnknownCmdCode, although GetInputs already keeps CMD below 4.
        /// </summary>
        private UInt32 CallService(String stationname, UInt32 cmd, out UInt32 arState)
        {
            UInt32 status = 0;
            arState = 0;

            switch (cmd) 
            {
                case 0: status = 0; break;
                case 1: status = service.GetArState(stationname, out arState); break;
                case 2: status = service.StartAr(stationname, out arState); break;
                case 3: status = service.StopAr(stationname, out arState); break;
                default: status = (UInt32)StatusCode.UnknownCmdCode; break;
            }

            return status;
        }
    }
}
