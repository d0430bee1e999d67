/*
 * Opens and closes a PCP connection on the Interbus, following the level of EN_C. A change to true
 * starts an Initiate with the communication reference taken from the PARTNER string. A change to
 * false, once an Initiate has been requested, starts an Abort. __Process checks the DCG counter
 * and then steps the Init, Idle, Waiting and Done states; in Idle, ServiceRequested turns EN_C
 * changes into the pending serviceType. ExecuteAsync performs that service and hands back an
 * InitiateResult with the serviceExecuted flag, and StateWaiting turns it into a status array for
 * SetOutputs. VALID and ID report an open connection, while ERROR and ADD_ERROR report failures.
 */
using Evlarel.Io.Interbus.Services;
using Evlarel.System.Rsc.Services;
using Eclr;
using TypeCode = Eclr.TypeCode;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Variables;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using System;
using System.Iec61131Lib;
using Evlarel.Iec.Interbus.Internal;
using Eclr.Pcos;

namespace Evlarel.Iec.Interbus
{
    [FunctionBlock]
    [NotOverridable]
    public class PCP_CONNECT : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool EN_C;

        [Output]
        [DataType("BOOL")]
        public bool VALID;

        [Output]
        [DataType("BOOL")]
        public bool ERROR;

        [InOut]
        [DataType("ANY")]
        public Any ADD_ERROR;

        [InOut]
        [DataType("ANY")]
        public Any PARTNER;

        /// <summary>
        /// Holds the communication reference after a successful Initiate, and 0 after any error or
        /// a completed Abort.
        /// </summary>
        [Output]
        [DataType("INT")]
        public Int32 ID;

        private Int32 dcgCounter = 0;

        private PcpServiceProxy service;

        private FbState fbState;

        private Boolean serviceExecuted;
        /// <summary>
        /// Last service requested. ServiceRequested compares EN_C against it, so each EN_C change
        /// raises one request, and ExecuteAsync and SetOutputs both branch on it.
        /// </summary>
        private PcpConnectServiceType serviceType;

        private Int32 partnerLength;
        private TypeCode addErrorTypeCode;
        private Int32 addErrorLength;
        /// <summary>
        /// Communication reference taken from PARTNER by GetInputs. It is sent with both Initiate
        /// and Abort and becomes ID on success.
        /// </summary>
        private Byte transferCommunicationReference;
        /// <summary>
        /// Reply of the last service, written by ExecuteAsync and read by StateWaiting. For Abort,
        /// only Result and AdditionalCode are set.
        /// </summary>
        private InitiateResult transferInitiateResult;

        //---------------------------------------------------
        //  __Init method:
        //  Executed by engineering, contains initialization code.
        //
        [Initialization]
        public void __Init()
        {
            // Starting with no service pending means EN_C false does not trigger an Abort before
            // any Initiate.
            this.fbState = FbState.Init;
            this.serviceExecuted = false;
            this.serviceType = PcpConnectServiceType.None;

            this.service = new PcpServiceProxy();
        }

        //---------------------------------------------------
        //  __Run method:
        //  Executed by engineering, contains logic to execute every cycle.
        //
        [Execution]
        public void __Process()
        {
            // A changed DCG counter re-runs the initial step before the state machine runs;
            // InitAfterDcg decides which state survives it.
            if (this.CheckForDcg())
            {
                this.InitAfterDcg();
            }

            // State machine
            switch(this.fbState)
            {
                case FbState.Init:
                    this.StateInit();
                    break;

                case FbState.Idle:
                    this.StateIdle();
                    break;

                case FbState.Waiting:
                    this.StateWaiting();
                    break;

                case FbState.Done:
                    this.StateDone();
                    break;

                // Error is entered only when the proxy is not initialized, and it is left only
                // through InitAfterDcg.
                case FbState.Error:
                    this.StateError();
                    break;

                default:
                    break;
            }
        }

        //---------------------------------------------------
        //  StateInit
        //
        private void StateInit()
        {
            // Always start with idle
            this.SetNextState(FbState.Idle);
        }

        //---------------------------------------------------
        //  StateIdle
        //
        private void StateIdle()
        {
            // ServiceRequested records the new serviceType before the checks below run. A request
            // that fails its checks is therefore not retried until EN_C changes.
            if (this.ServiceRequested())
            {
                if (this.CheckTypes())
                {
                    if (this.GetInputs())
                    {
                        // Start service thread
                        serviceExecuted = false;
                        SetNextState(FbState.Waiting);
                        ServiceThread.AnnounceService(this);
                    }
                    else
                    {
                        // PARTNER has the right type, but GetCrFromString could not take a
                        // communication reference from it.
                        InternalFbError(IbStatusCode.FbError, IbStatusCode.InvalidPartnerValue);
                        SetNextState(FbState.Done);
                    }
                }
                else
                {
                    SetNextState(FbState.Done);
                }
            }
        }

        //---------------------------------------------------
        //  StateWaiting
        //
        private void StateWaiting()
        {
            if (this.serviceExecuted)
            {
                this.serviceExecuted = false;
                // The InitiateResult becomes a status array of 2 or 7 words. A zero first word
                // means success for either service.
                UInt16[] status = GetStatusFromResult(this.transferInitiateResult);
                SetOutputs(status);
                SetNextState(FbState.Done);
            }
        }

        //---------------------------------------------------
        //  StateDone
        //
        private void StateDone()
        {
            // This function block directly resets the Done state.
            SetNextState(FbState.Idle);
        }

        //---------------------------------------------------
        //  StateError
        //
        private void StateError()
        {
        }

        //---------------------------------------------------
        //  CheckForDcg
        //
        private bool CheckForDcg()
        {
            bool statusChanged = false;
            // The counter is read every cycle. Any difference from the stored value counts as a
            // change, and storing it makes each change trigger once.
            Int32 dcgCounterNew = Eclr.Pcos.Resource.GetDCGCounter();

            if (dcgCounterNew != this.dcgCounter)
            {
                statusChanged = true;
                this.dcgCounter = dcgCounterNew;
            }

            return statusChanged;
        }

        //---------------------------------------------------
        //  InitAfterDcg
        //
        private void InitAfterDcg()
        {
            // Save current state
            FbState savedState = this.fbState;

            // Stop operation and return to initial state
            this.StateInit();

            // If StateInit() caused an error, we will pick up the state ERROR and will not change it, otherwise
            // we resume the last saved state.
            if (this.fbState != FbState.Error)
            {
                // If function block was in ERROR state, we continue with IDLE, otherwise we jump back to where we left off.
                if (savedState == FbState.Error)
                {
                    // StateInit only ever sets Idle, so the test above always holds, and a block
                    // that was in Error is cleared to Idle here.
                    this.SetNextState(FbState.Idle);
                }
                else
                {
                    // Any other state is resumed, so a pending Initiate or Abort still completes
                    // after a DCG change.
                    this.SetNextState(savedState);
                }
            }
        }

        //---------------------------------------------------
        //  SetNextState
        //
        private void SetNextState(FbState state)
        {
            this.fbState = state;
        }

        //---------------------------------------------------
        //  CheckTypes
        //
        private Boolean CheckTypes()
        {
            // ADD_ERROR is checked first and PARTNER only after it, because a PARTNER error has to
            // be written into ADD_ERROR.
            Boolean typeCheckSuccess = false;
            Boolean addErrorCheckSuccess = false;
            Boolean partnerCheckSuccess = false;

            // Check input data
            if ((Utils.CheckTypeOfArray(this.ADD_ERROR, ref this.addErrorTypeCode, ref this.addErrorLength)) &&
                (this.addErrorTypeCode == TypeCode.UInt16) && 
                (this.addErrorLength >= 7))
            {
                // ADD_ERROR must be a UInt16 array of at least 7 words, the size of the longest
                // status that GetStatusFromResult builds.
                addErrorCheckSuccess = true;

                // PARTNER must be a string; its length goes to partnerLength.
                if (Utils.CheckTypeOfString(this.PARTNER, ref this.partnerLength))
                {
                    partnerCheckSuccess = true;
                    typeCheckSuccess = true;
                }
            }

            // Without a usable ADD_ERROR no status can be written, so only VALID and ERROR are
            // set.
            if (!addErrorCheckSuccess)
            {
                this.VALID = false;
                this.ERROR = true;
            }
            else
            {
                if (!partnerCheckSuccess)
                {
                    InternalFbError(IbStatusCode.FbError, IbStatusCode.WrongTypePartner);
                }
            }

            return typeCheckSuccess;
        }

        private void InternalFbError(IbStatusCode statusCode1, IbStatusCode statusCode2)
        {
            ushort[] status = new ushort[IBConstants.ADD_ERROR_LENGTH_WORD] { (UInt16)statusCode1, (UInt16)statusCode2 };
            SetOutputs(status);
        }

        private Boolean ServiceRequested()
        {
            Boolean retVal = false;

            // EN_C true asks for Initiate unless Initiate was already the last request. EN_C false
            // asks for Abort only after an Initiate, since None and Abort are excluded. Example:
            // EN_C going false to true gives one Initiate, staying true gives nothing, and true to
            // false gives one Abort.
            if((this.EN_C == true) && (this.serviceType != PcpConnectServiceType.Initiate))
            {
                this.serviceType = PcpConnectServiceType.Initiate;
                retVal = true;
            }
            else if ((this.EN_C == false) && (this.serviceType != PcpConnectServiceType.Abort) && (this.serviceType != PcpConnectServiceType.None))
            {
                this.serviceType = PcpConnectServiceType.Abort;
                retVal = true;
            }

            return retVal;
        }

        private Boolean GetInputs()
        {
            // Returns false when no communication reference can be taken from PARTNER.
            return Utils.GetCrFromString(this.PARTNER, ref this.transferCommunicationReference);
        }

        private void SetOutputs(UInt16[] status)
        {
            // The function block is not yet able to set an ID that would come close to the IEC spec.
            // Should the return code indicate an error, the ID is set to 0 for now.
            if (this.serviceType == PcpConnectServiceType.Initiate || this.serviceType == PcpConnectServiceType.None || status[0] != 0)
            {
                // Any error status reaches this branch whatever the service type, along with an
                // Initiate result and the None case.
                if (status[0] == 0)
                {
                    this.VALID = true;
                    this.ERROR = false;
                    // The byte-sized communication reference is widened to the INT output.
                    this.ID = this.transferCommunicationReference;
                }
                else
                {
                    this.VALID = false;
                    this.ERROR = true;
                    this.ID = 0;
                    // The whole status array, 2 or 7 words, is copied to ADD_ERROR.
                    Utils.CopyWordArrayToAny(this.ADD_ERROR, status, this.addErrorTypeCode);
                }
            }
            else if (this.serviceType == PcpConnectServiceType.Abort)
            {
                // A completed abort clears VALID and ID and reports no error; a failed one is
                // reported by the error branch above.
                this.VALID = false;
                // ERROR is cleared because this branch is reached only with a zero status.
                this.ERROR = false;
                this.ID = 0;
            }
        }

        private void ResetOutputs()
        {
            this.VALID = false;
            this.ERROR = false;
            this.ID = 0;
        }

        private UInt16[] GetStatusFromResult(InitiateResult initResult)
        {
            // A Result equal to this constant is passed on as two words, without reading
            // NegativeConfirmation.
            const UInt16 IecPcpErrorService = 18573;

            // With Result None, this two-word array of zeros is returned, and SetOutputs treats it
            // as success.
            UInt16[] status = new UInt16[IBConstants.ADD_ERROR_LENGTH_WORD];

            if (initResult.Result == IecPcpErrorService)
            {
                // Copy original result, Negative Confirmation is not valid (unused memory)
                status[0] = initResult.Result;
                status[1] = initResult.AdditionalCode;
            }
            else if (initResult.Result != (UInt16)IbStatusCode.None)
            {
                // Supported operation codes must be interpreted as byte array
                // Reserve memory for max. number of operation codes (3)
                // Max 3 codes can be expected due to max. buffer size of 6
                UInt16[] supportedOps = new UInt16[3];

                // Copy op codes (3 bytes binary coded as array of byte)
                if (initResult.NegativeConfirmation.ServiceSupported.Length >= 3)
                {
                    // The bytes are converted only when at least 3 are supplied; otherwise all
                    // three words stay 0. The loop copies at most 3 words, so 3 or 4 bytes give 2
                    // words and 5 or more give 3.
                    UInt16[] convertedOps = this.ConvertByteArrayToUInt16Array(initResult.NegativeConfirmation.ServiceSupported);
                    for (int index = 0; index < convertedOps.Length && index < supportedOps.Length; index++)
                    {
                        supportedOps[index] = convertedOps[index];
                    }
                }

                // The seven words are the result, the additional code, the send and receive buffer
                // sizes, and the three supported-operation words. This length is why CheckTypes
                // demands 7 words in ADD_ERROR.
                status = new UInt16[7] 
                { 
                    initResult.Result,
                    initResult.AdditionalCode,
                    initResult.NegativeConfirmation.SendBufferSize, 
                    initResult.NegativeConfirmation.ReceiveBufferSize,
                    supportedOps[0],
                    supportedOps[1],
                    supportedOps[2]
                };
            }

            return status;
        }

        private UInt16[] ConvertByteArrayToUInt16Array(Byte[] byteArray)
        {
            // Bytes are packed in pairs with the first byte high, and an odd trailing byte gets a
            // zero low half. Example: {0x12, 0x34, 0x56} gives count 2 and {0x1234, 0x5600}.
            int count = (byteArray.Length + 1) / 2;

            UInt16[] uint16Array = new UInt16[count];

            for (int index = 0; index < count; index++)
            {
                uint16Array[index] = (UInt16)(byteArray[2 * index] << 8);

                if ((2 * index + 1) < byteArray.Length)
                {
                    uint16Array[index] |= byteArray[2 * index + 1];
                }
            }

            return uint16Array;
        }

        //---------------------------------------------------
        //  Business logic
        //

        // Runs in Syscall1/Syscall2
        //  - Calls proxy methods
        public override void SubscribeServices(ServiceManager serviceManager)
        {
            // Check if proxy is subscribed
            if (!serviceManager.IsServiceInitialized(this.service))
            {
                // Subscribe proxy
                serviceManager.InitializeService(this.service);
            }
        }

        // Runs in Syscall1/Syscall2
        //  - Calls proxy methods
        public override void ExecuteAsync()
        {
            // Check if remoting is ready for operation
            if (this.service.IsInitialized())
            {
                // serviceType was fixed in StateIdle before the announce, and it selects Initiate
                // or Abort here.
                switch (this.serviceType)
                {
                    case PcpConnectServiceType.Initiate:
                        {
                            try
                            {
                                InitiateResult initResult = service.PcpInitiate(this.transferCommunicationReference);

                                // The reply is stored only while the block is Waiting; otherwise
                                // it is discarded.
                                if (this.fbState == FbState.Waiting)
                                {
                                    this.transferInitiateResult = initResult;
                                    this.serviceExecuted = true;
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("PCP_CONNECT Exception (Initiate communication): {0}", e);

                                InternalFbError(IbStatusCode.FbError, IbStatusCode.InternalError);
                                SetNextState(FbState.Done);
                            }
                        }
                        break;

                    case PcpConnectServiceType.Abort:
                        {
                            try
                            {
                                // One-byte modifier passed to PcpAbort together with the local
                                // abort code.
                                Byte[] modifier = new Byte[1] { 0x01 };
                                service.PcpAbort(
                                    this.transferCommunicationReference,
                                    (byte)PcpAbortCode.Local,
                                    modifier);

                                if (this.fbState == FbState.Waiting)
                                {
                                    // Abort returns no result, so success is written as Result
                                    // None and AdditionalCode 0. GetStatusFromResult turns this
                                    // into an all-zero status, and SetOutputs then takes the Abort
                                    // branch.
                                    this.transferInitiateResult.Result = (UInt16)IbStatusCode.None;
                                    this.transferInitiateResult.AdditionalCode = 0;
                                    this.serviceExecuted = true;
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("PCP_CONNECT Exception (Abort communication): {0}", e);

                                // The failure is reported from here, and the block moves to Done;
                                // StateDone returns it to Idle on the next cycle.
                                InternalFbError(IbStatusCode.FbError, IbStatusCode.InternalError);
                                SetNextState(FbState.Done);
                            }
                        }
                        break;

                    case PcpConnectServiceType.None: // No service
                        break;

                    default:
                        break;
                }
            }
            else
            {
                Log.Error("PCP_CONNECT: Failed to subscribe service!");

                // The block stays in Error until a DCG counter change.
                InternalFbError(IbStatusCode.FbError, IbStatusCode.InternalError);
                SetNextState(FbState.Error);
            }
        }
    }
}
