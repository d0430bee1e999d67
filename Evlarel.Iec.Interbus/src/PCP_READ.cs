/*
 * Reads one PCP object, addressed by index and subindex, over the connection given by ID, and
 * copies its bytes to RD_1. On REQ in Idle, CheckTypes validates ADD_ERROR, VAR_1 and RD_1,
 * GetInputs captures the address and ID, and the service is announced. ExecuteAsync then calls
 * PcpRead and returns the data and result through transferOutData, transferResult and
 * serviceExecuted. StateWaiting passes these to SetOutputs, which sets NDR, DATA_CNT and RD_1, or
 * ERROR and ADD_ERROR. StateDone holds the outputs until REQ goes low.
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
    public class PCP_READ : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool REQ;

        [Input]
        [DataType("INT")]
        public Int32 ID;

        [Output]
        [DataType("BOOL")]
        public bool NDR;

        [Output]
        [DataType("INT")]
        public Int32 DATA_CNT;

        [Output]
        [DataType("BOOL")]
        public bool ERROR;

        [InOut]
        [DataType("ANY")]
        public Any ADD_ERROR;

        [InOut]
        [DataType("ANY")]
        public Any VAR_1;

        [InOut]
        [DataType("ANY")]
        public Any RD_1;

        private Int32 dcgCounter = 0;

        private PcpServiceProxy service;

        private FbState fbState;

        private Boolean serviceExecuted;

        private TypeCode addErrorTypeCode;
        private Int32 addErrorLength;
        private TypeCode var1TypeCode;
        private Int32 var1Length;
        private TypeCode rd1TypeCode;
        private Int32 rd1BufferLength;
        /// <summary>
        /// Copies taken by GetInputs in Idle. ExecuteAsync reads these rather than VAR_1 and ID, so
        /// it uses the values from the moment of the request.
        /// </summary>
        private ObjectAddress transferObjectAddress;
        private Int32 transferId;
        /// <summary>
        /// Reply bytes and result from PcpRead, stored by ExecuteAsync before it sets
        /// serviceExecuted.
        /// </summary>
        private Byte[] transferOutData;
        private InterbusResult transferResult;

        //---------------------------------------------------
        //  __Init method:
        //  Executed by engineering, contains initialization code.
        //
        [Initialization]
        public void __Init()
        {
            this.fbState = FbState.Init;
            this.serviceExecuted = false;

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
            // REQ is checked by level. StateDone waits for REQ low, so each new read needs REQ low
            // for at least one cycle.
            if (this.REQ)
            {
                if (!CheckTypes())
                {
                    SetNextState(FbState.Done);
                    return;
                }

                // There is no failure path here, because CheckTypes has already ensured that VAR_1
                // has at least two words.
                GetInputs();

                // Start service thread
                serviceExecuted = false;
                // Waiting is set before the announce, because ExecuteAsync stores its reply only
                // while fbState is Waiting.
                SetNextState(FbState.Waiting);
                ServiceThread.AnnounceService(this);
            }
        }

        //---------------------------------------------------
        //  StateWaiting
        //
        private void StateWaiting()
        {
            if (this.serviceExecuted)
            {
                serviceExecuted = false;
                SetOutputs(transferResult);
                SetNextState(FbState.Done);
            }
        }

        //---------------------------------------------------
        //  StateDone
        //
        private void StateDone()
        {
            if (!this.REQ)
            {
                // NDR, ERROR and DATA_CNT are cleared once REQ is low; RD_1 and ADD_ERROR keep
                // their contents.
                SetNextState(FbState.Idle);
                ResetOutputs();
            }
        }

        //---------------------------------------------------
        //  StateError
        //
        private void StateError()
        {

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
            Boolean typeCheckSuccess = false;
            Boolean addErrorCheckSuccess = false;
            Boolean var1CheckSuccess = false;
            Boolean rd1CheckSuccess = false;

            // ADD_ERROR must be a UInt16 array of at least ADD_ERROR_LENGTH_WORD words, which is
            // 2.
            if ((Utils.CheckTypeOfArray(this.ADD_ERROR, ref this.addErrorTypeCode, ref this.addErrorLength)) && 
                (this.addErrorTypeCode == TypeCode.UInt16) && (this.addErrorLength >= IBConstants.ADD_ERROR_LENGTH_WORD))
            {
                addErrorCheckSuccess = true;

                // VAR_1 must be a UInt16 array of at least 2 words, holding index and subindex.
                if ((Utils.CheckTypeOfArray(this.VAR_1, ref this.var1TypeCode, ref this.var1Length)) &&
                (this.var1TypeCode == TypeCode.UInt16) && (this.var1Length >= 2))
                {
                    var1CheckSuccess = true;

                    // Check output Any container type
                    if (Utils.CheckTypeOfArray(this.RD_1, ref this.rd1TypeCode, ref this.rd1BufferLength))
                    {
                        // ARRAY OF BYTE or an array of 16 bit unsigned elements is supported
                        if (this.rd1TypeCode == TypeCode.Byte || this.rd1TypeCode == TypeCode.UInt16)
                        {
                            // The RD_1 length is kept as an element count, and SetOutputs turns it
                            // into a byte capacity.
                            rd1CheckSuccess = true;
                            typeCheckSuccess = true;
                        }
                    }
                }
            }

            // Without a usable ADD_ERROR no status can be written, so only the flags are set.
            if (!addErrorCheckSuccess)
            {
                this.NDR = false;
                this.ERROR = true;
            }
            else if (!var1CheckSuccess)
            {
                // VAR_1 and RD_1 faults use FbError as the main code, and only the first failing
                // check is reported.
                InternalFbError(IbStatusCode.FbError, IbStatusCode.WrongTypeVar1);
            }
            else if (!rd1CheckSuccess)
            {
                InternalFbError(IbStatusCode.FbError, IbStatusCode.WrongTypeRd1);
            }

            return typeCheckSuccess;
        }

        private void InternalFbError(IbStatusCode statusCode1, IbStatusCode statusCode2)
        {
            // Both fields are filled, so the error passes through SetOutputs exactly like a
            // service reply.
            InterbusResult result;
            result.Result = (UInt16)statusCode1;
            result.AdditionalErrorInfo = (UInt16)statusCode2;
            SetOutputs(result);
        }

        private void GetInputs()
        {
            // Read object address from input VAR_1
            UInt16[] address = new UInt16[2];
            Utils.CopyAnyToWordArray(this.VAR_1, ref address, this.var1Length, this.var1TypeCode);
            // Word 0 is the object index. Word 1 is cast to a byte, so only its low 8 bits form
            // the subindex. Example: VAR_1 = [16#2000, 16#0103] gives Index 16#2000 and Subindex
            // 3.
            this.transferObjectAddress.Index = address[0];
            this.transferObjectAddress.Subindex = (byte)address[1];

            // Transfer id input
            this.transferId = this.ID;
        }

        private void SetOutputs(InterbusResult result)
        {
            // Check for error
            if (result.Result != (UInt16)IbStatusCode.None)
            {
                this.NDR = false;
                this.ERROR = true;
                // DATA_CNT is 0 on any error.
                this.DATA_CNT = 0;
                UInt16[] status = new UInt16[IBConstants.ADD_ERROR_LENGTH_WORD] { result.Result, result.AdditionalErrorInfo };
                Utils.CopyWordArrayToAny(ADD_ERROR, status, this.addErrorTypeCode);
            }
            else
            {
                // This compares the number of received bytes with the RD_1 size in bytes (two a
                // word). On overflow, RD_1 is left unchanged and DATA_CNT stays 0.
                if (this.transferOutData.Length > (this.rd1TypeCode == TypeCode.UInt16 ? 2 : 1) * this.rd1BufferLength)
                {
                    // Example: an RD_1 ARRAY of 4 words holds 8 bytes, so a 9-byte reply ends up
                    // here.
                    this.NDR = false;
                    this.ERROR = true;
                    this.DATA_CNT = 0;

                    // Create new status array that contains the buffer too small error on the first array position.
                    UInt16[] infoStatus = new UInt16[IBConstants.ADD_ERROR_LENGTH_WORD]
                        {
                            (UInt16)IbStatusCode.Rd1BufferTooSmall,
                            (UInt16)IbStatusCode.Rd1BufferTooSmall
                        };

                    Utils.CopyWordArrayToAny(ADD_ERROR, infoStatus, this.addErrorTypeCode);
                }
                else
                {
                    this.NDR = true;
                    this.ERROR = false;
                    // DATA_CNT is the number of received bytes, not of RD_1 elements.
                    this.DATA_CNT = this.transferOutData.Length;
                    Utils.CopyByteArrayToAny(RD_1, this.transferOutData, this.rd1TypeCode);
                }
            }
        }

        private void ResetOutputs()
        {
            this.NDR = false;
            this.ERROR = false;
            this.DATA_CNT = 0;
        }

        //---------------------------------------------------
        //  CheckForDcg
        //
        private bool CheckForDcg()
        {
            // The counter is read every cycle. Any difference from the stored value counts as a
            // change, and storing it makes each change trigger once.
            bool statusChanged = false;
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
                    // Any other state is resumed, so a pending read still delivers its reply after
                    // a DCG change.
                    this.SetNextState(savedState);
                }
            }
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
                try
                {
                    Byte[] outData = null;
                    // ID is cast to byte, so in the default unchecked context only its low 8 bits
                    // serve as the communication reference. The read is sent with low priority.
                    InterbusResult result = service.PcpRead(
                        (byte)this.transferId,
                        (byte)PriorityFlag.LowPriority,
                        this.transferObjectAddress,
                        out outData);

                    // The reply is stored only while the block is Waiting; otherwise it is
                    // discarded.
                    if (this.fbState == FbState.Waiting)
                    {
                        this.transferOutData = outData;
                        this.transferResult = result;
                        this.serviceExecuted = true;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("PCP_READ Exception: {0}", e);

                    // The error goes to the cycle as a result does, and StateWaiting reports it.
                    if (this.fbState == FbState.Waiting)
                    {
                        this.transferResult.Result = (UInt16)IbStatusCode.FbError;
                        this.transferResult.AdditionalErrorInfo = (UInt16)IbStatusCode.InternalError;
                        this.serviceExecuted = true;
                    }
                }
            }
            else
            {
                Log.Error("PCP_READ: Failed to subscribe service!");

                // The block stays in Error until a DCG counter change.
                InternalFbError(IbStatusCode.FbError, IbStatusCode.InternalError);
                SetNextState(FbState.Error);
            }
        }
    }
}
