/*
 * Reads a record addressed by ID and INDEX into the RECORD variable. It is a cyclically called
 * function block, and its blocking service call runs on a separate service thread. Each cycle,
 * __Process checks the DCG counter and then runs one handler of a five-state machine: Init checks
 * the record instance ID, Idle validates inputs on REQ and announces the service, Waiting polls
 * serviceExecuted, and Done holds the outputs until REQ drops. ExecuteAsync runs on the service
 * thread and hands its result back through the transfer fields and serviceExecuted. StatusCode
 * errors land in the low two bytes of STATUS.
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
    public class RDREC : AsyncServiceConsumerBase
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
        public short MLEN;

        [Output]
        [DataType("BOOL")]
        public bool VALID;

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
        [DataType("INT")]
        public short LEN;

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
        /// Byte size of RECORD as reported by Utils.CheckRecordType on each request; SetOutputs
        /// refuses received data longer than this.
        /// </summary>
        private int bufferLength;

        private FbState fbState;
        /// <summary>
        /// Handshake flag: ExecuteAsync sets it on the service thread once a result is stored, and
        /// the cycle clears it before announcing and after consuming the result.
        /// </summary>
        private bool serviceExecuted;

        /// <summary>
        /// Request parameters and results shared with the service thread: GetInputs fills
        /// transferRecordParam before the announce, and StateWaiting reads the result and buffer
        /// back.
        /// </summary>
        private RecordParam transferRecordParam;
        private RecordResult transferResult;
        private byte[] transferRecvBuffer;

        [Initialization]
        public void __Init()
        {
            fbState = FbState.Init;
            serviceExecuted = false;

            // Storing the current counter here keeps the first __Process call from treating it as
            // a DCG change.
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

        ~RDREC()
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
            // A request starts only on an Idle cycle with REQ TRUE, so keeping REQ high after Done
            // does not start another read until StateDone has seen it FALSE.
            if (REQ)
            {
                /* Check for valid type */
                if (!Utils.CheckRecordType(RECORD, ref bufferLength))
                {
                    // Type and length errors go to Done rather than Error, so the caller clears
                    // them by dropping REQ.
                    InternalFbError(StatusCode.InvalidType);
                    SetNextState(FbState.Done);
                    return;
                }

                if (!GetInputs())
                {
                    // An MLEN of zero or less is rejected before any service call.
                    InternalFbError(StatusCode.InvalidLength);
                    SetNextState(FbState.Done);
                    return;
                }

                // Cleared before the announce so a flag left from an earlier request cannot end
                // this wait at once.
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

                SetOutputs();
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
            // running request carries on, except that Error becomes Idle; e.g. Waiting before the
            // change with a valid ID gives Waiting again.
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
            // ErrorCode and ErrorDecode stay zero. For a StatusCode of 0x1234, ErrorCode1 is 0x12,
            // ErrorCode2 is 0x34, and WriteResultToOutputs gives STATUS 0x00001234 with ERROR
            // TRUE.
            var result = new RecordResult();

            /* Write StatusCode into bottom 16 bits of result */
            result.ErrorCode1 = (byte)(((ushort)status >> 8) & 0xFF);
            result.ErrorCode2 = (byte)((ushort)status & 0xFF);

            WriteResultToOutputs(result);
        }

        private bool GetInputs()
        {
            var retVal = true;

            // Only MLEN is validated; the casts keep the low 16 bits of ID and INDEX, e.g. ID
            // 0x00012345 is sent as 0x2345.
            if (MLEN > 0)
            {
                transferRecordParam.Id = (ushort)ID;
                transferRecordParam.Index = (ushort)INDEX;
                transferRecordParam.Length = (ushort)MLEN;

                retVal = true;
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }

        private void WriteResultToOutputs(RecordResult result)
        {
            BUSY = false;

            // Any nonzero byte counts as an error. The bytes are packed high to low: ErrorCode
            // 0xDE, ErrorDecode 0x80, ErrorCode1 0xB0, ErrorCode2 0x00 give STATUS 0xDE80B000.
            if ((result.ErrorCode != 0) || (result.ErrorDecode != 0) || (result.ErrorCode1 != 0) || (result.ErrorCode2 != 0))
            {
                VALID = false;
                ERROR = true;
                STATUS = (uint)result.ErrorCode << 24 |
                         (uint)result.ErrorDecode << 16 |
                         (uint)result.ErrorCode1 << 8 |
                         (uint)result.ErrorCode2;
            }
            else
            {
                STATUS = 0x0;
                VALID = true;
                ERROR = false;
            }
        }

        private void SetOutputs()
        {
            // Data is accepted only if it fits both RECORD and MLEN; e.g. 10 received bytes with
            // MLEN 8 report InvalidLength and leave RECORD and LEN untouched.
            if ((bufferLength >= transferRecvBuffer.Length) && (MLEN >= transferRecvBuffer.Length))
            {
                Utils.CopyByteArrayToAny(RECORD, transferRecvBuffer);
                LEN = (short)transferRecvBuffer.Length;

                WriteResultToOutputs(transferResult);
            }
            else
            {
                InternalFbError(StatusCode.InvalidLength);
            }
        }

        private void ResetOutputs()
        {
            VALID = false;
            BUSY = false;
            ERROR = false;
            STATUS = 0x0;
            LEN = 0;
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
                    RecordResult result = new RecordResult();
                    // Placeholder only. RecordRead replaces it through the out parameter with the
                    // received data.
                    byte[] recvBuffer = new byte[1];

                    result = service.RecordRead(transferRecordParam, out recvBuffer);

                    // The result is stored only if the block is still Waiting. The data fields are
                    // written before serviceExecuted, so the cycle has complete data once it sees
                    // the flag.
                    if (fbState == FbState.Waiting)
                    {
                        transferResult = result;
                        transferRecvBuffer = recvBuffer;

                        serviceExecuted = true;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("RDREC Exception: {0}", e);

                    // On an exception, the error outputs and the Done state are written here on
                    // the service thread rather than passed through the serviceExecuted handshake.
                    InternalFbError(StatusCode.InternalError);
                    SetNextState(FbState.Done);
                }
            }
            else
            {
                Log.Error("RDREC: Failed to subscribe service!");

                // A service that failed to initialise puts the block into Error, which only a DCG
                // change can leave.
                InternalFbError(StatusCode.InternalError);
                SetNextState(FbState.Error);
            }
        }
    }
}
