/*
 * Converts a PROFINET address passed in ADDR into a numeric ID through an address conversion
 * service, without blocking the PLC cycle, and reports the result with a
 * REQ/DONE/BUSY/ERROR/STATUS handshake. Each __Process call first compares the resource DCG
 * counter with the stored one, then runs one step of a small state machine. In Idle, the address
 * is validated and copied into transferAddress, and the block is handed to ServiceThread.
 * ExecuteAsync then fills transferStatus and transferId on the service thread, and Waiting copies
 * them to the outputs once serviceExecuted is set. Done holds the outputs until REQ goes low, so
 * each new request needs REQ to go low and then high again.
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
    /// Service Function Block to get ID for given address
    /// </summary>
    [NotOverridable]
    [FunctionBlock]
    public class ADDRESS_TO_ID : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool REQ;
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
        public uint ID;
        [InOut]
        [DataType("ANY")]
        public Any ADDR;


        /// <summary>
        /// Destructor, usefull for cleanup code.
        /// </summary>
        ~ADDRESS_TO_ID()
        {
        }

        /// <summary>
        /// Last DCG counter value read from Resource. A different value on a later call triggers
        /// InitAfterDcg.
        /// </summary>
        private int dcgCounter;
        private AddressConversionServiceProxy service;
        /// <summary>
        /// Current step of the state machine. The cycle writes it, and ExecuteAsync also writes it
        /// on failure, from the service thread.
        /// </summary>
        private FbState fbState;
        /// <summary>
        /// Set by ExecuteAsync when the service call returns while the block is still Waiting.
        /// StateWaiting polls it.
        /// </summary>
        private bool serviceExecuted;

        /// <summary>
        /// Values passed between the cycle and the service thread. GetInputs fills transferAddress
        /// before the announce, and the service call writes transferId and transferStatus.
        /// </summary>
        private ProfinetAddress transferAddress;
        private UInt32 transferId;
        private UInt32 transferStatus;

        /// <summary>
        /// Initialization
        /// </summary>
        [Initialization]
        public void __Init()
        {
            fbState = FbState.Init;
            serviceExecuted = false;

            // Storing the current counter here stops the first CheckForDcg from treating startup
            // as a change.
            dcgCounter = Resource.GetDCGCounter();
            service = new AddressConversionServiceProxy();
        }

        /// <summary>
        /// Execution
        /// </summary>
        [Execution]
        public void __Process()
        {
            // DCG handling runs before the dispatch, so the state it restores is the one processed
            // in this same call.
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
            // While REQ is low nothing happens. Both failure paths go straight to Done, so the
            // error stays on the outputs until REQ falls.
            if (REQ)
            {
                if (!Utils.CheckAddrType(ADDR))
                {
                    InternalFbError(StatusCode.InvalidType);
                    SetNextState(FbState.Done);
                    return;
                }

                if (!GetInputs())
                {
                    InternalFbError(StatusCode.InvalidValue);
                    SetNextState(FbState.Done);
                    return;
                }


                // Cleared before the announce, so a flag left over from an earlier request cannot
                // complete this one immediately.
                serviceExecuted = false;

                // Waiting must be set before the announce, because ExecuteAsync only reports its
                // result when it finds the block in Waiting.
                SetNextState(FbState.Waiting);
                BUSY = true;

                ServiceThread.AnnounceService(this);
            }
        }

        private void StateWaiting()
        {
            // The flag is not cleared here; StateIdle clears it before the next request.
            if (serviceExecuted)
            {
                SetOutputs(transferStatus, transferId);
                SetNextState(FbState.Done);
            }
        }

        private void StateDone()
        {
            if (!REQ)
            {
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
        /// StateInit always sets Idle, so the Error test below always passes. The net effect is
        /// that a block in Error gets its outputs cleared and becomes Idle, while any other state,
        /// including Waiting, is put back as it was.
        /// </summary>
        private void InitAfterDcg()
        {
            FbState oldFbState = fbState;
            StateInit();

            if (fbState != FbState.Error)
            {
                if (oldFbState == FbState.Error)
                {
                    ResetOutputs();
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
            // The ID argument is 0, but SetOutputs copies the ID only for status 0, so a nonzero
            // status leaves ID unchanged.
            SetOutputs((UInt32)status, 0);
        }

        private bool GetInputs()
        {
            bool valuesValid = true;
            byte system = 0;
            byte version = 0;
            // Fills transferAddress and returns the address's system and version numbers through
            // the ref arguments.
            Utils.CopyAnyToProfinetAddress(ADDR, ref transferAddress, ref system, ref version);

            // Only an address reported as system 2 with version 1 is accepted; anything else ends in
            // InvalidValue without calling the service.
            if (system != 2 || version != 1)
            {
                valuesValid = false;
            }

            return valuesValid;

        }

        /// <summary>
        /// DONE and ERROR are only ever set here, never cleared; ResetOutputs clears them. Example:
        /// status 0 with id 17 gives DONE TRUE, STATUS 0, ID 17.
        /// </summary>
        private void SetOutputs(UInt32 status, UInt32 id)
        {
            BUSY = false;

            if (status == 0)
            {
                DONE = true;
                STATUS = 0;
                ID = id;
            }
            else
            {
                ERROR = true;
                STATUS = status;
            }
        }

        private void ResetOutputs()
        {
            DONE = false;
            BUSY = false;
            ERROR = false;
            STATUS = 0;
            ID = 0;
        }

        /// <summary>
        ///  Method for subscribing to services. Services should be registered in this method.
        /// </summary>
        /// <param name="serviceManager">The ClientServiceManager can be used to register the services.</param>
        public override void SubscribeServices(ServiceManager serviceManager)
        {
            // Initialization is skipped when the manager already reports this proxy as
            // initialized.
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
                    // Runs on the service thread. The out argument writes transferId even if the
                    // block has since left Waiting.
                    transferStatus = service.AddressToId(transferAddress, out transferId);

                    if (fbState == FbState.Waiting)
                    {
                        this.serviceExecuted = true;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("ADDRESS_TO_ID Exception: {0}", e);
                    // A failing call ends in Done with InternalError, and both are set from the
                    // service thread.
                    InternalFbError(StatusCode.InternalError);
                    SetNextState(FbState.Done);
                }
            }
            else
            {
                Log.Error("ADDRESS_TO_ID: Failed to subscribe service!");
                InternalFbError(StatusCode.InternalError);
                // StateError does nothing, so the block stays in Error until a change of the DCG
                // counter moves it back to Idle.
                SetNextState(FbState.Error);
            }
        }
    }
}
