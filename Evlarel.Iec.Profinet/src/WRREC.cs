/*
 * Writes the bytes of RECORD as a record addressed by ID and INDEX, as a cyclically called
 * function block whose blocking write runs on a separate service thread. __Process checks the DCG
 * counter and then runs one state handler. Init checks the record instance ID. Idle validates
 * RECORD and LEN on REQ, fills a send buffer and announces the service. Waiting polls
 * serviceExecuted, and Done holds the outputs until REQ goes FALSE. ExecuteAsync performs the
 * write and hands a RecordResult back through transferResult and serviceExecuted, both on success
 * and on an exception. SetOutputs turns that result into DONE, ERROR and a packed STATUS.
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
    public class WRREC : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool REQ;

        [Input]
        [DataType("DWORD")]
        public uint ID;

        [Input]
        [DataType("INT")]
        public short INDEX;

        [Input]
        [DataType("INT")]
        public short LEN;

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

        [InOut]
        [DataType("ANY")]
        public Any RECORD;

        /// <summary>
        /// Last DCG counter value seen; CheckForDcg compares it against the resource each cycle to
        /// detect a change.
        /// </summary>
        private int dcgCounter;
        private AcyclicCommunicationServiceProxy service;

        /// <summary>
        /// Instance ID taken from Utils at init and given back in the finalizer; a value of zero or
        /// less makes StateInit enter Error with TooManyInstances.
        /// </summary>
        private short recordFbId;
        /// <summary>
        /// Byte size of RECORD as reported by Utils.CheckRecordType; GetInputs rejects a LEN above
        /// it.
        /// </summary>
        private int bufferLength;

        private FbState fbState;
        private bool serviceExecuted;

        private RecordParam transferRecordParam;
        private RecordResult transferResult;
        /// <summary>
        /// Filled in the cycle by GetInputs before the announce and read by RecordWrite on the
        /// service thread.
        /// </summary>
        private byte[] transferSendBuffer;

        [Initialization]
        public void __Init()
        {
            fbState = FbState.Init;
            serviceExecuted = false;

            dcgCounter = Resource.GetDCGCounter();

            recordFbId = Utils.GetRecordFbId();

            service = new AcyclicCommunicationServiceProxy();
        }

        [Execution]
        public void __Process()
        {
            // Runs before the state handler, so a DCG change can recheck the instance ID and
            // restore the state within the same cycle.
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

        ~WRREC()
        {
            // Hands the instance ID obtained in __Init back to Utils when the instance is
            // collected.
            Utils.ReleaseRecordFbId(ref recordFbId);
        }

        private void StateInit()
        {
            if (recordFbId > 0)
            {
                SetNextState(FbState.Idle);
            }
            else
            {
                InternalFbError(StatusCode.TooManyInstances);
                SetNextState(FbState.Error);
            }
        }

        private void StateIdle()
        {
            // A request starts only on an Idle cycle with REQ TRUE; after Done, REQ must go FALSE
            // before another write can start.
            if (REQ)
            {
                /* Check for valid type */
                if (!Utils.CheckRecordType(RECORD, ref bufferLength))
                {
                    // Validation errors go to Done rather than Error, so the caller clears them by
                    // dropping REQ.
                    InternalFbError(StatusCode.InvalidType);
                    SetNextState(FbState.Done);
                    return;
                }

                if (!GetInputs())
                {
                    // Reported when LEN is zero or less or larger than RECORD.
                    InternalFbError(StatusCode.InvalidLength);
                    SetNextState(FbState.Done);
                    return;
                }

                serviceExecuted = false;

                BUSY = true;
                // Waiting is set before announcing because ExecuteAsync stores its result only
                // while it sees Waiting.
                SetNextState(FbState.Waiting);

                ServiceThread.AnnounceService(this);
            }
        }

        private void StateWaiting()
        {
            if (serviceExecuted)
            {
                // Clearing the flag here makes each result be consumed in exactly one cycle.
                serviceExecuted = false;

                SetOutputs(transferResult);
                SetNextState(FbState.Done);
            }
        }

        private void StateDone()
        {
            // Outputs stay latched while REQ is TRUE; a FALSE REQ clears them and re-arms Idle.
            if (!REQ)
            {
                ResetOutputs();
                SetNextState(FbState.Idle);
            }
        }

        /// <summary>
        /// Only a DCG change followed by a successful StateInit leaves this state, through
        /// InitAfterDcg.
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
            // StateInit rechecks the instance ID. On success the saved state is restored so a
            // running write carries on, except that Error becomes Idle; e.g. Done before the
            // change with a valid ID stays Done.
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

        private void InternalFbError(StatusCode status)
        {
            // For a nonzero StatusCode such as 0x1234, ErrorCode1 is 0x12 and ErrorCode2 is 0x34,
            // so SetOutputs gives STATUS 0x00001234 with ERROR TRUE and DONE FALSE.
            var result = new RecordResult();

            /* Write StatusCode into bottom 16 bits of result */
            result.ErrorCode1 = (byte)(((ushort)status >> 8) & 0xFF);
            result.ErrorCode2 = (byte)((ushort)status & 0xFF);

            SetOutputs(result);
        }

        private bool GetInputs()
        {
            var retVal = true;

            /* Check for valid length parameters */
            if ((bufferLength >= LEN) && (LEN > 0))
            {
                // The send buffer is filled in the cycle before the announce, so it is ready when
                // ExecuteAsync reads it. With bufferLength 32, a LEN of 40 is rejected and a LEN
                // of 16 asks for 16 bytes.
                Utils.CopyAnyToByteArray(RECORD, ref transferSendBuffer, LEN);

                // The casts keep the low 16 bits, e.g. ID 0x00012345 is sent as 0x2345.
                transferRecordParam.Id = (ushort)ID;
                transferRecordParam.Index = (ushort)INDEX;
                transferRecordParam.Length = (ushort)LEN;

                retVal = true;
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }

        private void SetOutputs(RecordResult result)
        {
            BUSY = false;

            // Any nonzero byte counts as an error. The bytes are packed high to low: ErrorCode
            // 0xDF, ErrorDecode 0x80, ErrorCode1 0xB0, ErrorCode2 0x00 give STATUS 0xDF80B000.
            if ((result.ErrorCode != 0) || (result.ErrorDecode != 0) || (result.ErrorCode1 != 0) || (result.ErrorCode2 != 0))
            {
                DONE = false;
                ERROR = true;
                STATUS = (uint)result.ErrorCode << 24 |
                         (uint)result.ErrorDecode << 16 |
                         (uint)result.ErrorCode1 << 8 |
                         (uint)result.ErrorCode2;
            }
            else
            {
                STATUS = 0x0;
                DONE = true;
                ERROR = false;
            }
        }

        private void ResetOutputs()
        {
            DONE = false;
            BUSY = false;
            ERROR = false;
            STATUS = 0x0;
        }

        public override void SubscribeServices(ServiceManager serviceManager)
        {
            // The proxy is initialised through the manager only when the manager reports it
            // uninitialised.
            if (serviceManager.IsServiceInitialized(service) == false)
            {
                serviceManager.InitializeService(service);
            }
        }

        public override void ExecuteAsync()
        {
            // Runs on the service thread after StateIdle has announced the service.
            if (service.IsInitialized())
            {
                try
                {
                    RecordResult result = service.RecordWrite(transferRecordParam, transferSendBuffer);

                    // The result is stored only while Waiting, and before the flag, so the cycle
                    // reads a complete result once serviceExecuted is TRUE.
                    if (fbState == FbState.Waiting)
                    {
                        transferResult = result;
                        serviceExecuted = true;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("WRREC Exception: {0}", e);

                    // The error goes to the cycle as a result does, and StateWaiting reports it.
                    if (fbState == FbState.Waiting)
                    {
                        // Uses the same byte layout as InternalFbError, with the code in
                        // ErrorCode1 and ErrorCode2 and zero upper bytes, so STATUS holds the
                        // InternalError code in its low 16 bits.
                        transferResult = new RecordResult { ErrorCode1 = (byte)((ushort)StatusCode.InternalError >> 8), ErrorCode2 = (byte)((ushort)StatusCode.InternalError & 0xFF) };
                        serviceExecuted = true;
                    }
                }
            }
            else
            {
                Log.Error("WRREC: Failed to subscribe service!");

                // A service that failed to initialise puts the block into Error, which only a DCG
                // change can leave.
                InternalFbError(StatusCode.InternalError);
                SetNextState(FbState.Error);
            }
        }
    }
}
