/*
 * Reads connection statistics for one named station through ArStatisticServiceProxy as a
 * request/acknowledge function block. Each __Process call runs the handler for the current state.
 * Idle starts a request while REQ is set, Waiting polls serviceExecuted, which ExecuteAsync sets
 * after the service call, and Done either holds the outputs or clears them. Requests and results
 * pass between the cyclic side and the asynchronous side through the transfer fields, with
 * transferStatus holding 0 for success or a StatusCode value otherwise. SubscribeServices must
 * initialize the proxy before ExecuteAsync can read anything.
 */
using System;
using System.Text;
using System.Iec61131Lib;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Variables;
using Evlarel.System.Rsc.Services;
using Evlarel.Io.ProfinetStack.Controller.Services;
using Evlarel.Iec.Profinet.Internal;

namespace Evlarel.Iec.Profinet
{
    [FunctionBlock]
    [NotOverridable]
    public class AR_STATISTIC_SINGLE : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool REQ;

        [Input]
        [DataType("STRING")]
        public IecString80 STAT_NAME;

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
        [DataType("UDINT")]
        public UInt32 MISSED_FRAMES_TOTAL;

        [Output]
        [DataType("UDINT")]
        public UInt32 MISSED_FRAMES_ACTUAL;

        [Output]
        [DataType("UDINT")]
        public UInt32 CONNECTION_COUNT;

        private FbState fbState;
        private ArStatisticServiceProxy service;
        private bool serviceExecuted;
        /// <summary>
        /// Value of REQ at the end of the previous cycle, used to detect a rising edge.
        /// </summary>
        private bool lastREQ;

        /// <summary>
        /// Filled by ExecuteAsync; its counters reach the outputs only when the request succeeded.
        /// </summary>
        private ArStatisticValue transferStatistic;
        private string transferStationName;
        private UInt32 transferStatus;

        [Initialization]
        public new void __Init()
        {
            STAT_NAME.ctor();

            this.fbState = FbState.Idle;
            this.serviceExecuted = false;
            this.lastREQ = false;

            service = new ArStatisticServiceProxy();
        }

        [Execution]
        public new void __Process()
        {
            //call state functions:
            switch(fbState)
            {
                case FbState.Idle:
                    StateIdle();
                    break;
                case FbState.Waiting:
                    StateWaiting();
                    break;
                case FbState.Done:
                    StateDone();
                    break;
                default:
                    break;
            }

            // Stored after the state handler, so StateIdle compares the current REQ with the
            // previous cycle's value.
            lastREQ = REQ;
        }

        private void StateIdle()
        {
            if(REQ)
            {
                // STAT_NAME is captured only on a rising edge of REQ; while REQ stays set,
                // repeated requests reuse the name read at the edge.
                if(lastREQ == false)
                {
                    transferStationName = Utils.GetString(STAT_NAME);
                }

                // Runs on every Idle cycle with REQ set, so holding REQ restarts the read after
                // each Done cycle.
                StartService();
            }
        }

        private void StateWaiting()
        {
            if(serviceExecuted == true)
            {
                serviceExecuted = false;

                SetOutputs(transferStatus);
                SetNextState(FbState.Done);
            }
        }

        private void StateDone()
        {
            // Holding REQ after an invalid-name error keeps ERROR and STATUS latched instead of
            // retrying. Any other result clears the flags on this cycle, and if REQ is still set,
            // the next cycle starts a new read.
            if(GetError() == StatusCode.InvalidValue && REQ == true)
            {
                //leave error status if statistic name is invalid
            }
            else
            {
                ResetOutputs();
                SetNextState(FbState.Idle);
            }
        }

        private void SetNextState(FbState state)
        {
            fbState = state;
        }

        private void SetError(StatusCode status)
        {
            transferStatus = (uint)status;
        }

        private StatusCode GetError()
        {
            return (StatusCode)transferStatus;
        }

        private void StartService()
        {
            BUSY = true;
            // Cleared before the announcement because ExecuteAsync writes transferStatus only on
            // failure, so a value of 0 afterwards means success.
            transferStatus = 0u;
            //indicate that the service is requested to be executed
            Eclr.Pcos.ServiceThread.AnnounceService(this);

            SetNextState(FbState.Waiting);
        }

        private void SetOutputs(UInt32 status)
        {
            BUSY = false;
            STATUS = status;

            // Example: a station-name mismatch leaves transferStatus at InvalidValue, so ERROR is
            // set and the three counters keep their previous values.
            if(status == 0u)
            {
                MISSED_FRAMES_ACTUAL = transferStatistic.MissedFramesActual;
                MISSED_FRAMES_TOTAL = transferStatistic.MissedFramesTotal;
                CONNECTION_COUNT = transferStatistic.ConnectionCount;

                DONE = true;
                ERROR = false;
            }
            else
            {
                DONE = false;
                ERROR = true;
            }
        }

        private void ResetOutputs()
        {
            BUSY = false;
            DONE = false;
            ERROR = false;
        }

        private void ResetStatistic()
        {
            transferStatistic.ConnectionCount = 0u;
            transferStatistic.MissedFramesGlobal = 0u;
            transferStatistic.MissedFramesTotal = 0u;
            transferStatistic.MissedFramesActual = 0u;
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
            if(service.IsInitialized() == true)
            {
                try
                {
                    transferStatistic = service.Read(transferStationName);

                    // The returned statistic can name a different station than the one requested;
                    // the name comparison turns that case into an InvalidValue error.
                    if(transferStatistic.StationName != transferStationName)
                    {
                        //set invalid value error status because station name is not correct
                        SetError(StatusCode.InvalidValue);
                    }
                }
                catch(Exception e)
                {
                    SetError(StatusCode.InternalError);
                    Eclr.Log.Error("Exception in AR_STATISTIC_SINGLE: {0}", e);
                }
            }
            else
            {
                SetError(StatusCode.InitFailed);
                Eclr.Log.Error("AR_STATISTIC_SINGLE: Service is not subscribed");
            }

            // Set on every path, including failures, so StateWaiting always leaves Waiting after
            // the call.
            serviceExecuted = true;
        }
    }
}
