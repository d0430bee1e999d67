/*
 * A function block that queries or resets netload limiter statistics for one network interface
 * through a service proxy, driven by the state machine in ServiceFunctionBlockBase.
 * CheckServiceStart latches REQ or RESET into private flags and rejects both together with
 * InvalidInputs. ExecuteAsync then calls the proxy and stores the outcome in resultErrorCode.
 * SetOutputs publishes that code as STATUS and copies the service result into STATISTIC_RESULT
 * only after a successful query. CheckFBReset clears the flags once both inputs are low again.
 */
namespace Evlarel.Iec.Hardware
{
    using global::System;
    using Iec61131.Engineering.Prototypes.Common;
    using Iec61131.Engineering.Prototypes.Methods;
    using Iec61131.Engineering.Prototypes.Pragmas;
    using Iec61131.Engineering.Prototypes.Types;
    using Iec61131.Engineering.Prototypes.Variables;    
    using Evlarel.System.Rsc.Services;
    using Evlarel.Hardware.Nim.Services;
    using Evlarel.Iec.Hardware.Internal;
    using Ade.CommonRemoting.Services;

    [FunctionBlock]
    [NotOverridable]
    public class NETLOAD_LIMITER_STATISTIC : ServiceFunctionBlockBase
    {
        #region FB-Inputs

        [Input]
        [DataType("BOOL")]
        public bool RESET;

        [Input]
        [DataType("BYTE")]
        public byte NETWORK_INTERFACE_ID;

        #endregion

        #region FB-Outputs

        [Output]
        [DataType("WORD")]
        public UInt16 STATUS;

        [Output]
        [DataType("NETLOAD_LIMITER_STATISTIC_RESULT")]
        public NETLOAD_LIMITER_STATISTIC_RESULT STATISTIC_RESULT;

        #endregion

        #region Private-Members

        /// <summary>
        /// Latched in CheckServiceStart and cleared in CheckFBReset; if both were set, ExecuteAsync
        /// would give getStatistics priority.
        /// </summary>
        private bool resetStatistics = false;
        private bool getStatistics = false;

        private NetloadLimiterStatisticServiceProxy service;
        /// <summary>
        /// The last query result, read by SetOutputs only when getStatistics is set and the code is
        /// None.
        /// </summary>
        private NetloadLimiterStatisticResult result;
        /// <summary>
        /// Shared by ExecuteAsync and SetOutputs; it starts as None, value zero.
        /// </summary>
        private ErrorCode resultErrorCode;

        #endregion

        #region Service-Execution

        /// <summary>
        /// FB initialization
        /// </summary>
        [Initialization]
        public void __Init()
        {
            base.Init();
            // The proxy is only created here; SubscribeServices initializes it.
            service = new NetloadLimiterStatisticServiceProxy();
        }

        /// <summary>
        /// FB execution -> Automatic-State-Machine
        /// </summary>
        [Execution]
        public void __Process()
        {
            base.Process();
        }
        #endregion

        #region ServiceFunctionBlockBase-Members

        public override bool CheckServiceStart()
        {
            // Both inputs at once are rejected: InvalidInputs goes to STATUS at once and the state
            // machine jumps to SERVICE_RESULT without running the service.
            if (REQ && RESET)
            {
                this.SetErrorCode(ErrorCode.InvalidInputs);
                this.SetOutputs();
                this.SetNextState(State.SERVICE_RESULT);
                return false;
            }

            this.getStatistics = REQ;
            this.resetStatistics = RESET;

            // Start only when one request is active; for example, REQ false and RESET true starts
            // a reset.
            return (this.getStatistics || this.resetStatistics);
        }

        public override int GetServiceResult()
        {
            return (int)resultErrorCode;
        }

        public override void SetOutputs()
        {
            // STATUS is written on every call; after a failure STATISTIC_RESULT keeps its previous
            // contents.
            STATUS = (UInt16)this.resultErrorCode;

            if (getStatistics && resultErrorCode == ErrorCode.None)
            {
                STATISTIC_RESULT.NETWORK_INTERFACE_ID          = result.NetworkInterfaceId;

                STATISTIC_RESULT.DURATION_SINCE_LAST_RESET     = result.DurationSinceLastReset;

                // The nested fields are passed by ref so the helper writes into STATISTIC_RESULT
                // itself rather than into a copy.
                SetLimiterStatistic(result.PacketLimiterStatistic,  ref this.STATISTIC_RESULT.PACKET_LIMITER);
                SetLimiterStatistic(result.ByteLimiterStatistic,    ref this.STATISTIC_RESULT.BYTE_LIMITER);
            }

            base.SetBaseOutputs();
        }

        public override bool CheckFBReset()
        {
            // The block stays latched while either input is still high; REQ and RESET together
            // also report InvalidInputs here.
            if (REQ || RESET)
            {
                if(REQ && RESET)
                {
                    this.SetErrorCode(ErrorCode.InvalidInputs);
                    this.SetOutputs();
                }
                return false;
            }

            // Clearing the flags makes the next start take fresh input values.
            getStatistics = false;
            resetStatistics = false;

            return true;
        }

        public override void ResetOutputs()
        {
            base.ResetOutputs();
            // Only STATUS is cleared here; this method leaves STATISTIC_RESULT alone.
            STATUS = 0;
        }

        public override void SubscribeServices(Evlarel.System.Rsc.Services.ServiceManager serviceManager)
        {
            // The proxy is initialized once, even if subscription is repeated.
            if (!serviceManager.IsServiceInitialized(service))
            {
                serviceManager.InitializeService(service);
            }
        }

        public override void ExecuteAsync()
        {
            // If the proxy was never initialized, InternalFbError is reported instead of calling
            // the service.
            if (service.IsInitialized())
            {
                try
                {
                    if (this.getStatistics)
                    {
                        result = service.GetStatistic(NETWORK_INTERFACE_ID);
                        // The service code is converted by numeric value, so its members must line
                        // up with ErrorCode.
                        SetResultErrorCode(result.ErrorCode);
                    }
                    else if (this.resetStatistics)
                    {
                        SetResultErrorCode(service.ResetStatistic(NETWORK_INTERFACE_ID));
                    }
                }
                catch (Exception ex)
                {
                    Eclr.Log.Error("NETLOAD_LIMITER_STATISTIC Exception: {0}", ex);
                    // Any exception from the proxy becomes InternalError; SetOutputs then skips
                    // any older result because the code is not None.
                    SetErrorCode(ErrorCode.InternalError);
                }
            }
            else
            {
                Eclr.Log.Error("NETLOAD_LIMITER_STATISTIC: Failed to subscribe service!");
                SetErrorCode(ErrorCode.InternalFbError);
            }
            // Set on every path, including failures and the uninitialized case.
            base.SetServiceExecuted(true);
        }
        #endregion

        #region NETLOAD_LIMITER_STATISTIC-Members

        private void SetResultErrorCode(NetloadLimiterErrorCode errorCode)
        {
            // A direct numeric cast with no range check.
            this.resultErrorCode = (ErrorCode)errorCode;
        }

        private void SetErrorCode(ErrorCode errorCode)
        {
            this.resultErrorCode = errorCode;
        }

        private void SetLimiterStatistic(LimiterStatistic limiterStatistic, ref LIMITER_STATISTIC limiterStatisticOutput)
        {
            limiterStatisticOutput.MOVING_AVERAGE         = limiterStatistic.MovingAverage;
            limiterStatisticOutput.MOVING_AVERAGE_MAX     = limiterStatistic.MovingAverageMax;
            limiterStatisticOutput.PEAK                   = limiterStatistic.Peak;
            limiterStatisticOutput.LIMITING_DURATION      = limiterStatistic.LimitingDuration;
            limiterStatisticOutput.LIMITING_EVENT_COUNT   = limiterStatistic.LimitingEventCount;
        }
        #endregion
    }
}
