/*
 * Reads module differences for an application relation selected by AR_USER_ID through
 * ArConfigurationServiceProxy and copies them into the caller's MODULE_DIFF_BLOCK buffer, in
 * several chunks when one copy does not finish them. __Process first checks whether the counter
 * from Resource.GetDCGCounter changed, then runs the handler for the current state. ExecuteAsync
 * fetches the differences into moduleDifferenceBuffer and sets serviceExecuted, and StateWaiting
 * then copies them out in SetOutputs. The parameter field carries the copy position between
 * chunks, so MORE_AVAILABLE and the stored buffer drive follow-up requests without a new service
 * call.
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
    public class GET_MODULE_DIFF_BLOCK : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool REQ;

        [Input]
        [DataType("WORD")]
        public UInt16 AR_USER_ID;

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

        [Output]
        [DataType("BOOL")]
        public bool NEW;

        [Output]
        [DataType("BOOL")]
        public bool MORE_AVAILABLE;

        [InOut]
        [DataType("ANY")]
        public Any MODULE_DIFF_BLOCK;

        /// <summary>
        /// Last value seen from Resource.GetDCGCounter; CheckForDcg reports a change of it once and
        /// then stores the new value.
        /// </summary>
        private int dcgCounter;
        private ArConfigurationServiceProxy service;
        private FbState fbState;
        private bool serviceExecuted;

        /// <summary>
        /// Sizes reported by Utils.CheckModuleDiffBlockType for MODULE_DIFF_BLOCK, taken again on
        /// every request.
        /// </summary>
        private int numberOfElements;
        private int numberOfSubmodules;
        /// <summary>
        /// Copy position (ApiIndex, ModuleIndex, Finished) plus buffer sizes, kept across requests
        /// so a follow-up request continues where the last copy stopped.
        /// </summary>
        private Utils.ModuleDiffBlockParameter parameter;
        private ArDifference moduleDifferenceBuffer;

        [Initialization]
        public new void __Init()
        {
            this.fbState = FbState.Init;
            this.serviceExecuted = false;

            // Snapshot taken here so the first cycle does not register as a counter change.
            this.dcgCounter = Resource.GetDCGCounter();

            ResetModuleDiffBlockParameter();

            service = new ArConfigurationServiceProxy();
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
                // The type check runs before any service call; a wrong buffer type ends in Done
                // with InvalidType without contacting the service.
                if(!Utils.CheckModuleDiffBlockType(MODULE_DIFF_BLOCK, ref numberOfElements, ref numberOfSubmodules))
                {
                    InternalFbError(StatusCode.InvalidType);
                    SetNextState(FbState.Done);
                    return;
                }

                parameter.NumberOfElements = numberOfElements;
                parameter.NumberOfSubmodules = numberOfSubmodules;

                // A pending chunk is served from moduleDifferenceBuffer. Setting serviceExecuted
                // directly lets StateWaiting copy the next part on the next cycle, and AR_USER_ID
                // is not checked on this path.
                if(MORE_AVAILABLE == true)
                {
                    SetNextState(FbState.Waiting);
                    serviceExecuted = true;
                }
                else
                {
                    // AR_USER_ID 0 is rejected here, which matches SetOutputs treating a buffer
                    // with ARUserID 0 as empty.
                    if(AR_USER_ID == 0)
                    {
                        InternalFbError(StatusCode.InvalidValue);
                        SetNextState(FbState.Done);
                        return;
                    }

                    serviceExecuted = false;

                    // A fresh request restarts copying at the first API and module; the sizes set
                    // above are not touched by the reset.
                    ResetModuleDiffBlockParameter();

                    SetNextState(FbState.Waiting);

                    BUSY = true;
                    //indicate that the service is requested to be executed
                    ServiceThread.AnnounceService(this);
                }
            }
        }

        private void StateWaiting()
        {
            if(serviceExecuted == true)
            {
                SetOutputs();

                SetNextState(FbState.Done);
            }
        }

        private void StateDone()
        {
            // Outputs stay latched until REQ drops, so each new request needs REQ to go false and
            // then true again.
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

            // StateInit always selects Idle, so the net effect is that an Error state becomes Idle
            // and every other state is kept.
            StateInit();

            if(fbState != FbState.Error)
            {
                if(currentState == FbState.Error)
                {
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

        private void SetOutputs(UInt32 status = 0u)
        {
            BUSY = false;
            STATUS = status;

            if(status == 0u)
            {
                ERROR = false;
                DONE = true;

                // An empty result still reports DONE, but with NEW false. A result is empty when
                // ARUserID is 0, for example after a user ID mismatch in ExecuteAsync, or when
                // there are no API differences.
                if(moduleDifferenceBuffer.ARUserID != 0 && moduleDifferenceBuffer.APIDifferences.Length != 0)
                {
                    NEW = true;
                    StatusCode moduleDiffStatus = SetModuleDiffBlock(moduleDifferenceBuffer);

                    if(moduleDiffStatus != StatusCode.NoError)
                    {
                        // A failed copy turns the successful read into an error: the nested call
                        // sets ERROR and clears DONE, NEW and MORE_AVAILABLE.
                        InternalFbError(moduleDiffStatus);
                        return;
                    }

                    // Example: if the copy stops before the last module, Finished stays false and
                    // MORE_AVAILABLE is set. The next request then takes the path in StateIdle
                    // that skips the service.
                    MORE_AVAILABLE = !parameter.Finished;
                }
                else
                {
                    NEW = false;
                }
            }
            else
            {
                ERROR = true;
                DONE = false;
                NEW = false;
                MORE_AVAILABLE = false;
            }
        }

        private StatusCode SetModuleDiffBlock(ArDifference moduleDifference)
        {
            return Utils.CopyModuleDiffBlockToAny(moduleDifference, MODULE_DIFF_BLOCK, ref parameter);
        }

        private void ResetModuleDiffBlockParameter()
        {
            parameter.ApiIndex = 0;
            parameter.ModuleIndex = 0;
            parameter.Finished = false;
        }

        /// <summary>
        /// MORE_AVAILABLE is not cleared here, so StateIdle still sees it on the next request and
        /// continues the chunked copy.
        /// </summary>
        private void ResetOutputs()
        {
            DONE = false;
            BUSY = false;
            ERROR = false;
            NEW = false;
            STATUS = 0u;

            Utils.ClearDiffModules(MODULE_DIFF_BLOCK, parameter);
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
                    ArDifference difference = service.GetDifference(AR_USER_ID);
                    // A result for a different user ID is dropped, and the buffer is left empty, so
                    // no earlier differences are given out as current.
                    moduleDifferenceBuffer = new ArDifference();
                    if(difference.ARUserID == AR_USER_ID)
                    {
                        moduleDifferenceBuffer = difference;
                    }
                    serviceExecuted = true;
                }
                catch(Exception ex)
                {
                    Eclr.Log.Error("GET_MODULE_DIFF_BLOCK Exception: {0}", ex);
                    // On failure the outputs and the next state are set here directly, moving the
                    // block to Done without going through StateWaiting.
                    InternalFbError(StatusCode.InternalError);
                    SetNextState(FbState.Done);
                }
            }
            else
            {
                Eclr.Log.Error("GET_MODULE_DIFF_BLOCK: Failed to subscribe service!");
                InternalFbError(StatusCode.InternalError);
                // The block leaves Error only after a counter change is detected, through
                // InitAfterDcg.
                SetNextState(FbState.Error);
            }
        }
    }
}
