/*
 * Converts an ID into a ProfinetAddress through AddressConversionServiceProxy and writes the
 * result into the caller's ADDR buffer. Each __Process call first checks the counter from
 * Resource.GetDCGCounter, then runs the handler for the current state. A request moves the block
 * from Idle to Waiting, and Done returns to Idle once REQ drops. The ID is copied into transferId
 * before the request is announced, and ExecuteAsync returns its status and address through
 * transferStatus and transferAddress, setting serviceExecuted for StateWaiting to pick up.
 * SubscribeServices must initialize the proxy first; otherwise ExecuteAsync moves the block to
 * Error.
 */
using System;
using System.Iec61131Lib;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Variables;
using Eclr.Pcos;
using Evlarel.System.Rsc.Services;
using Evlarel.Io.ProfinetStack.Controller.Services;
using Evlarel.Iec.Profinet.Internal;

namespace Evlarel.Iec.Profinet
{
    [FunctionBlock]
    [NotOverridable]
    public class ID_TO_ADDRESS : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool REQ;

        [Input]
        [DataType("DWORD")]
        public UInt32 ID;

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
        public UInt32 STATUS;

        [InOut]
        [DataType("ANY")]
        public Any ADDR;

        /// <summary>
        /// Last counter value seen; CheckForDcg compares it with the current counter on every
        /// cycle.
        /// </summary>
        private int dcgCounter;
        private AddressConversionServiceProxy service;
        private FbState fbState;
        private bool serviceExecuted;

        /// <summary>
        /// Written by ExecuteAsync and read in SetOutputs; transferId is the input snapshot the
        /// service call uses.
        /// </summary>
        private ProfinetAddress transferAddress;
        private UInt32 transferId;
        private UInt32 transferStatus;

        ~ID_TO_ADDRESS()
        {
        }

        [Initialization]
        public new void __Init()
        {
            this.fbState = FbState.Init;
            this.serviceExecuted = false;

            // Taken at initialization so the first cycle does not register as a counter change.
            this.dcgCounter = Resource.GetDCGCounter();

            service = new AddressConversionServiceProxy();
        }

        [Execution]
        public new void __Process()
        {
            if(CheckForDcg() == true)
            {
                InitAfterDcg();
            }

            //call state functions:
            switch(fbState)
            {
                case FbState.Init:
                    StateInit();
                    return;
                case FbState.Idle:
                    StateIdle();
                    return;
                case FbState.Waiting:
                    StateWaiting();
                    return;
                case FbState.Done:
                    StateDone();
                    return;
                case FbState.Error:
                    StateError();
                    return;
                default:
                    return;
            }
        }

        private void StateInit()
        {
            SetNextState(FbState.Idle);
        }

        private void StateIdle()
        {
            if(REQ == true)
            {
                // ADDR must have a layout that Utils.CheckAddrType accepts; otherwise the block
                // goes to Done with InvalidType and the service is not announced.
                if(!Utils.CheckAddrType(ADDR))
                {
                    InternalFbError(StatusCode.InvalidType);
                    SetNextState(FbState.Done);
                    return;
                }

                // The ID is copied before announcing, so changing ID while the request is in
                // flight does not alter the call.
                GetInputs();

                serviceExecuted = false;

                SetNextState(FbState.Waiting);

                BUSY = true;
                //indicate that the service is requested to be executed
                ServiceThread.AnnounceService(this);
            }
        }

        private void StateWaiting()
        {
            if(serviceExecuted == true)
            {
                SetOutputs(transferStatus);

                SetNextState(FbState.Done);
            }
        }

        private void StateDone()
        {
            // DONE or ERROR stays set until REQ goes false, so a new conversion needs REQ to fall
            // and then rise again.
            if(REQ == false)
            {
                ResetOutputs();

                SetNextState(FbState.Idle);
            }
        }

        private void StateError()
        {
            //do nothing
        }

        private bool CheckForDcg()
        {
            bool dcg = false;
            int newCounter = Resource.GetDCGCounter();
            if(newCounter != dcgCounter)
            {
                dcg = true;
                dcgCounter = newCounter;
            }
            return dcg;
        }

        private void InitAfterDcg()
        {
            FbState currentState = fbState;

            // StateInit always selects Idle, so only an Error state changes here: its outputs are
            // cleared and the block returns to Idle. Any other state is restored.
            StateInit();

            if(fbState != FbState.Error)
            {
                if(currentState == FbState.Error)
                {
                    ResetOutputs();
                    SetNextState(FbState.Idle);
                }
                else
                {
                    SetNextState(currentState);
                }
            }
        }

        private void SetNextState(FbState state)
        {
            fbState = state;
        }

        private void InternalFbError(StatusCode status)
        {
            SetOutputs((uint)status);
        }

        private void GetInputs()
        {
            transferId = ID;
        }

        private void SetOutputs(UInt32 status)
        {
            BUSY = false;

            // STATUS is the service's own return value, so any nonzero code from IdToAddress is
            // reported as an error and nothing is copied into ADDR.
            if(status == 0u)
            {
                DONE = true;
                STATUS = 0u;
                Utils.CopyProfinetAddressToAny(transferAddress, ADDR);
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
            STATUS = 0u;
        }

        public override void SubscribeServices(ServiceManager serviceManager)
        {
            if(serviceManager.IsServiceInitialized(service) == false)
            {
                serviceManager.InitializeService(service);
            }
        }

        public override void ExecuteAsync()
        {
            //call service asynchronous
            if(service.IsInitialized())
            {
                try
                {
                    transferStatus = service.IdToAddress(transferId, out transferAddress);
                    // A result is flagged only while the block is in Waiting, so a call that
                    // finishes in any other state does not trigger SetOutputs later.
                    if(fbState == FbState.Waiting)
                    {
                        serviceExecuted = true;
                    }
                }
                catch(Exception ex)
                {
                    Eclr.Log.Error("ID_TO_ADDRESS Exception: {0}", ex);
                    InternalFbError(StatusCode.InternalError);
                    SetNextState(FbState.Done);
                }
            }
            else
            {
                Eclr.Log.Error("ID_TO_ADDRESS: Failed to subscribe service!");
                InternalFbError(StatusCode.InternalError);
                // The Error state does nothing until a counter change is detected, which sends the
                // block back to Idle.
                SetNextState(FbState.Error);
            }
        }
    }
}
