/*
 * Runs a single Interbus master control request as an IEC function block. On REQ it checks the ANY
 * parameters, copies SD_1 into a word buffer and hands the call to ExecuteAsync, then reports the
 * reply through RD_1, NDR, ERROR and ADD_ERROR. Each cycle __Process first checks the DCG counter
 * and then steps the Init, Idle, Waiting and Done states. ExecuteAsync returns its result through
 * transferRxBuffer, transferStatus and the serviceExecuted flag, which StateWaiting polls. The
 * state must be Waiting before the service is announced, because ExecuteAsync drops any result
 * that arrives in another state.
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
    public class IB_CONTROL_NEXT : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool REQ;

        [Output]
        [DataType("BOOL")]
        public bool NDR;

        [Output]
        [DataType("BOOL")]
        public bool ERROR;

        [InOut]
        [DataType("ANY")]
        public Any ADD_ERROR;

        [InOut]
        [DataType("ANY")]
        public Any SD_1;

        [InOut]
        [DataType("ANY")]
        public Any RD_1;

        /// <summary>
        /// Last DCG counter value seen. It starts at 0, so a non-zero counter on the first cycle
        /// already counts as a change and runs InitAfterDcg.
        /// </summary>
        private Int32 dcgCounter = 0;

        private InterbusMasterServiceProxy service;

        /// <summary>
        /// Element type and usable length of SD_1, filled by CheckTypes. GetInputs needs both to
        /// size and convert the copy, so CheckTypes must run first.
        /// </summary>
        private TypeCode sd1TypeCode;
        private Int32 sd1BufferLength;

        private TypeCode rd1TypeCode;
        private Int32 rd1BufferLength;

        /// <summary>
        /// The type of ADD_ERROR decides how status words are written: UInt32 means a single DWORD
        /// written with CopyDWordToAny, and anything else is written as an array.
        /// </summary>
        private TypeCode addErrorTypeCode;
        private Int32 addErrorLength;

        private FbState fbState;

        /// <summary>
        /// Set by ExecuteAsync once the reply is stored in the transfer fields, and cleared by
        /// StateWaiting after it has read them; together with fbState it is the handshake between
        /// the two sides.
        /// </summary>
        private Boolean serviceExecuted;

        /// <summary>
        /// GetInputs fills the Tx buffer before the service is announced. The Rx buffer and status
        /// are replaced by the reply in ExecuteAsync.
        /// </summary>
        private UInt16[] transferTxBuffer;
        private UInt16[] transferRxBuffer;
        private UInt16[] transferStatus;

        //---------------------------------------------------
        //  __Init method:
        //  Executed by engineering, contains initialization code.
        //
        [Initialization]
        public void __Init()
        {
            // Starting in Init makes the first __Process move to Idle. The proxy created below is
            // registered later by SubscribeServices.
            this.fbState = FbState.Init;
            this.serviceExecuted = false;

            this.service = new InterbusMasterServiceProxy();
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

                // Error is entered only when the service proxy is not initialized. StateError does
                // nothing, so the block stays there until a DCG counter change moves it back to
                // Idle.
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
            // REQ is checked by level, not by edge. StateDone holds the block until REQ is false,
            // so each new request needs REQ low for at least one cycle.
            if (REQ)
            {
                // A failed type check goes straight to Done with ERROR already set by CheckTypes,
                // and no service call is made.
                if (!CheckTypes())
                {
                    SetNextState(FbState.Done);
                    return;
                }

                if (GetInputs())
                {
                    // Start service thread
                    serviceExecuted = false;
                    // The flag is cleared and Waiting is set before the announce, because
                    // ExecuteAsync stores its reply only while fbState is Waiting.
                    SetNextState(FbState.Waiting);
                    ServiceThread.AnnounceService(this);
                }
                else
                {
                    // SD_1 holds more data than the buffer length found by CheckTypes allows.
                    InternalFbError(IbStatusCode.FbError, IbStatusCode.InvalidDataAmount);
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
                serviceExecuted = false;
                // Word 0 of transferStatus is the service return code. SetOutputs uses it to
                // choose between error, buffer too small and valid data.
                SetOutputs(transferStatus);
                SetNextState(FbState.Done);
            }
        }

        //---------------------------------------------------
        //  StateDone
        //
        private void StateDone()
        {
            // Outputs are held while REQ stays high. They are cleared only when REQ goes low,
            // which also returns the block to Idle.
            if (!REQ)
            {
                ResetOutputs();
                SetNextState(FbState.Idle);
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
            Boolean typeCheckSuccess = true;
            // ADD_ERROR may be a Byte or UInt16 array or, when that check fails, a plain DWORD;
            // either path fills addErrorTypeCode and addErrorLength.
            Boolean addErrorCheckResult = CheckTypeOfAny(this.ADD_ERROR, out this.addErrorTypeCode, out this.addErrorLength);
            if (!addErrorCheckResult)
            {
                addErrorCheckResult = CheckDwordOfAny(this.ADD_ERROR, out this.addErrorTypeCode, out this.addErrorLength);
            }

            Boolean sendDataCheckResult = CheckTypeOfAny(this.SD_1, out this.sd1TypeCode, out this.sd1BufferLength);
            Boolean receiveDataCheckResult = CheckTypeOfAny(this.RD_1, out this.rd1TypeCode, out this.rd1BufferLength);

            // ADD_ERROR must hold at least ADD_ERROR_LENGTH_WORD words, which is 2, as the
            // two-element initializer in InternalFbError requires. A DWORD reports length 2 and
            // passes. If it fails, no status can be written there, so only the flags are set.
            if (!(addErrorCheckResult && this.addErrorLength >= IBConstants.ADD_ERROR_LENGTH_WORD))
            {
                this.NDR = false;
                this.ERROR = true;
                typeCheckSuccess = false;
            }
            else if (!sendDataCheckResult)
            {
                // SD_1 and RD_1 faults are reported through ADD_ERROR, which is known to be usable
                // at this point. Only the first failing check is reported.
                InternalFbError(IbStatusCode.WrongDataType, IbStatusCode.WrongTypeSd1);
                typeCheckSuccess = false;
            }
            else if (!receiveDataCheckResult)
            {
                InternalFbError(IbStatusCode.WrongDataType, IbStatusCode.WrongTypeRd1);
                typeCheckSuccess = false;
            }

            return typeCheckSuccess;
        }

        /// <summary>
        /// Accepts only arrays whose element type is Byte or UInt16 and reports their usable
        /// length; a non-array or any other element type gives false.
        /// </summary>
        private bool CheckTypeOfAny(Any any, out TypeCode typeCode, out Int32 bufferLength)
        {
            typeCode = 0; bufferLength = 0;
            bool isCorrectType = false;

            // Check Any container type
            if (Utils.CheckTypeOfArray(any, ref typeCode, ref bufferLength))
            {
                // ARRAY OF BYTE or an array of 16 bit unsigned elements is supported
                if (typeCode == TypeCode.Byte || typeCode == TypeCode.UInt16)
                {
                    if (typeCode == TypeCode.Byte)
                    {
                        // In IEC 61131, 1 BYTE == 1 octet, but in the Iec61131Lib interpreter, 1 BYTE == 2 octet
                        // When writing an ARRAY OF BYTE, only the lower octet is copied to this array, thus the length must be halfed to get the
                        // amount of acutally 'useful' octets.
                        bufferLength /= 2;
                    }

                    isCorrectType = true;
                }
            }

            return isCorrectType;
        }

        /// <summary>
        /// Accepts only a scalar DWORD: the runtime type must be UInt32 and the ANY must not be an
        /// array. A match reports length 2, one DWORD as two 16-bit words, and TypeCode.UInt32,
        /// which SetOutputs uses to pick CopyDWordToAny.
        /// </summary>
        private bool CheckDwordOfAny(Any any, out TypeCode typeCode, out Int32 bufferLength)
        {
            typeCode = 0; bufferLength = 0;
            bool isDwordOfAny = false;

            // Check if data in Any is of type DWORD
            UInt16 type = Eclr.TypeInfo.GetType(any.pRuntimeTypeHandle);
            // The runtime type id returned by TypeInfo.GetType is compared with DWORD's.
            bool isDWord = type == (ushort)TypeCode.UInt32;

            // Check Any container type
            bool isArrayOfDWord = Utils.CheckTypeOfArray(any, ref typeCode, ref bufferLength);

            // Only basic type DWORD is allowed, not ARRAY OF DWORD
            if (isDWord && !isArrayOfDWord)
            {
                isDwordOfAny = true;
                bufferLength = 2;
                typeCode = TypeCode.UInt32;
            }

            return isDwordOfAny;
        }

        /// <summary>
        /// Builds a two-word status (main code, then detail code) and passes it to SetOutputs.
        /// SetOutputs writes it to ADD_ERROR and sets ERROR when the first word is not None.
        /// </summary>
        private void InternalFbError(IbStatusCode statusCode1, IbStatusCode statusCode2)
        {
            ushort[] status = new ushort[IBConstants.ADD_ERROR_LENGTH_WORD] { (UInt16)statusCode1, (UInt16)statusCode2 };
            SetOutputs(status);
        }

        private Boolean GetInputs()
        {
            bool retVal = false;

            // The amount of SD_1 data to send must fit the length found by CheckTypes. Otherwise
            // nothing is copied, and StateIdle reports InvalidDataAmount.
            Int32 dataLen = Utils.GetDataLen(this.SD_1, this.sd1TypeCode);
            if (dataLen <= this.sd1BufferLength)
            {
                Utils.CopyAnyToWordArray(this.SD_1, ref this.transferTxBuffer, dataLen, this.sd1TypeCode);
                retVal = true;
            }

            return retVal;
        }

        private void SetOutputs(UInt16[] status)
        {
            // Check status
            if (status[0] != (UInt16)IbStatusCode.None)
            {
                // A DWORD ADD_ERROR takes both status words together through CopyDWordToAny, while
                // an array takes them word by word.
                if (this.addErrorTypeCode == TypeCode.UInt32)
                {
                    Utils.CopyDWordToAny(ADD_ERROR, status, this.addErrorTypeCode);
                }
                else
                {
                    Utils.CopyWordArrayToAny(ADD_ERROR, status, this.addErrorTypeCode);
                }
                this.NDR = false;
                this.ERROR = true;
            }
            else // status ok, copy data to receive buffer
            {
                // The word count of the reply is compared with the RD_1 length from
                // CheckTypeOfAny. If the reply is larger, RD_1 is left untouched and the error
                // goes to ADD_ERROR instead.
                if(this.transferRxBuffer.Length > this.rd1BufferLength)
                {
                    // Create new status array that contains the buffer too small error on the first array position.
                    UInt16[] infoStatus = new UInt16[IBConstants.ADD_ERROR_LENGTH_WORD]
                        {
                            (UInt16)IbStatusCode.Rd1BufferTooSmall,
                            (UInt16)IbStatusCode.Rd1BufferTooSmall
                        };

                    if (this.addErrorTypeCode == TypeCode.UInt32)
                    {
                        Utils.CopyDWordToAny(ADD_ERROR, infoStatus, this.addErrorTypeCode);
                    }
                    else
                    {
                        Utils.CopyWordArrayToAny(ADD_ERROR, infoStatus, this.addErrorTypeCode);
                    }
                    this.NDR = false;
                    this.ERROR = true;
                }
                else
                {
                    // Output data is valid
                    this.NDR = true;
                    this.ERROR = false;
                    // Only this branch writes RD_1.
                    Utils.CopyWordArrayToAny(RD_1, transferRxBuffer, rd1TypeCode);
                }
            }
        }

        /// <summary>
        /// Only the flags are cleared; ADD_ERROR and RD_1 keep their last contents.
        /// </summary>
        private void ResetOutputs()
        {
            this.NDR = false;
            this.ERROR = false;
        }

        //---------------------------------------------------
        //  CheckForDcg
        //
        private bool CheckForDcg()
        {
            bool statusChanged = false;
            // The counter is read every cycle, and any difference from the stored value counts as
            // a change. The new value is stored, so each change triggers only once.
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
                    // Any other state is resumed, so a block in Waiting keeps waiting for its
                    // reply after a DCG change.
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
                    UInt16[] rxBuffer = null;

                    UInt16[] status = new UInt16[IBConstants.ADD_ERROR_LENGTH_WORD];
                    // Only word 0 of the status is set, from the return value of InterbusControl;
                    // word 1 stays 0. rxBuffer receives the reply data.
                    status[0] = this.service.InterbusControl(transferTxBuffer, out rxBuffer);

                    // The reply is kept only while the block is still Waiting. Otherwise it is
                    // discarded and serviceExecuted stays false.
                    if (this.fbState == FbState.Waiting)
                    {
                        this.transferRxBuffer = rxBuffer;
                        this.transferStatus = status;
                        this.serviceExecuted = true;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("IB_CONTROL Exception: {0}", e);

                    // On an exception, ExecuteAsync itself writes the error to ADD_ERROR and moves
                    // the block to Done without passing through StateWaiting.
                    InternalFbError(IbStatusCode.FbError, IbStatusCode.InternalError);
                    SetNextState(FbState.Done);
                }
            }
            else
            {
                Log.Error("IB_CONTROL: Failed to subscribe service!");

                // An uninitialized proxy puts the block into Error, which only a DCG counter
                // change leaves.
                InternalFbError(IbStatusCode.FbError, IbStatusCode.InternalError);
                SetNextState(FbState.Error);
            }
        }
    }
}
