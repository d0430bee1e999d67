/*
 * Reads per-station application relation statistics from a service and hands them out one station
 * per step, or resets them, while a background thread keeps MISSED_FRAMES_GLOBAL current.
 * ExecuteAsync merges changed statistics into statisticList on the service thread. The cycle-side
 * states then pop the oldest entry into STAT_NAME, MISSED_FRAMES_ACTUAL, MISSED_FRAMES_TOTAL and
 * CONNECTION_COUNT. CHANGED_VALUE marks that more data is pending: while REQ stays high and it is
 * set, Done returns to Idle and the next entry is output without a new REQ edge. The list and the
 * change flags are shared by the cycle, the service thread and the update thread, and the sync
 * monitor guards them. The PLC start and stop events start and stop the update thread.
 */
using System;
using System.Iec61131Lib;
using System.Collections.Generic;
using System.Linq;
using Eclr;
using Eclr.Pcos;
using Ade.CommonRemoting.Services;
using System.Threading;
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
    /// Service Function Block to iterate over the application relation statistics.
    /// </summary>
    [NotOverridable]
    [FunctionBlock]
    public class AR_STATISTIC_ITERATE : AsyncServiceConsumerBase
    {
        [Input]
        [DataType("BOOL")]
        public bool REQ;
        [Input]
        [DataType("BOOL")]
        public bool RESET;
        [Output]
        [DataType("UDINT")]
        public uint MISSED_FRAMES_GLOBAL;
        [Output]
        [DataType("BOOL")]
        public bool CHANGED_VALUE;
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
        [DataType("STRING")]
        public IecString80 STAT_NAME;
        [Output]
        [DataType("UDINT")]
        public uint MISSED_FRAMES_TOTAL;
        [Output]
        [DataType("UDINT")]
        public uint MISSED_FRAMES_ACTUAL;
        [Output]
        [DataType("UDINT")]
        public uint CONNECTION_COUNT;


        /// <summary>
        /// Background thread created on each StartPlc. stopUpdateThread is checked once per loop
        /// pass, so a stop takes effect within about one second.
        /// </summary>
        private Thread updateThread;
        private Boolean stopUpdateThread;
        private FbState fbState;
        private ArStatisticServiceProxy service;
        /// <summary>
        /// True from the announce until ExecuteAsync has finished. It blocks a second announce and
        /// tells StateWaiting whether a run is still going.
        /// </summary>
        private Boolean serviceInExecution;
        /// <summary>
        /// Choose what ExecuteAsync does; readValues is checked first. Both stay set until Done
        /// sees REQ and RESET low together.
        /// </summary>
        private Boolean readValues;
        private Boolean resetValues;
        /// <summary>
        /// Set by the update thread when the global missed-frame count changes to a nonzero value;
        /// cleared by a read that returns entries. While set, CHANGED_VALUE is kept TRUE after the
        /// list runs empty.
        /// </summary>
        private Boolean newStatisticAvailable;
        /// <summary>
        /// Queue of per-station values. It is consumed from the front and filled or replaced by
        /// CopyStatisticsToList.
        /// </summary>
        private List<ArStatisticValue> statisticList;
        /// <summary>
        /// Status of the last service run, or InvalidValue from a REQ and RESET pair, published
        /// through SetOutputs.
        /// </summary>
        private UInt32 transferStatus;

        /// <summary>
        /// Initialization
        /// </summary>
        [Initialization]
        public void __Init()
        {
            this.STAT_NAME.ctor();
            newStatisticAvailable = false;

           
            fbState = FbState.Init;
            serviceInExecution = false;
            readValues = false;
            resetValues = false;

            // The start event subscribes the service and starts the update thread; the stop event
            // ends the thread.
            EvlarelDomain.Instance.StartPlc += Instance_StartPlc;
            EvlarelDomain.Instance.StopPlc += Instance_StopPlc;

            service = new ArStatisticServiceProxy();

            // Only the primary domain creates the list here. In any other domain, StateInit
            // creates it on the first execution.
            if (Eclr.Environment.IsPrimaryDomain(this))
            {
                statisticList = new List<ArStatisticValue>();
            }
        }

        private void Instance_StartPlc(object sender, EventArgs e)
        {
            this.SubscribeServices(ServiceManager.Instance);
            InitializeThread();
        }

        private void Instance_StopPlc(object sender, EventArgs e)
        {
            this.stopUpdateThread = true;
        }

        /// <summary>
        /// Monitor object for the shared list and flags. The service and update threads wait for
        /// it, while the cycle only tries it and moves on if it is busy.
        /// </summary>
        private object sync = new object();

        /// <summary>
        /// Execution
        /// </summary>
        [Execution]
        public void __Process()
        {
            // This block has no Error state; every failure is reported in Done.
            switch (fbState)
            {
                case FbState.Init: StateInit(); break;
                case FbState.Idle: StateIdle(); break;
                case FbState.Waiting: StateWaiting(); break;
                case FbState.Done: StateDone(); break;
            }
        }

        private void StateInit()
        {
            if (statisticList == null)
            {
                statisticList = new List<ArStatisticValue>();
            }

            this.SetNextState(FbState.Idle);
        }

        private void StateIdle()
        {
            // REQ alone outputs a queued entry or starts a read, and RESET alone starts a reset.
            // Both together give InvalidValue, and neither does nothing.
            if (REQ && (!RESET))
            {
                if ((GetNumberOfStatisticValues() > 0))
                {
                    // With entries queued, the next one is output at once. AnnounceService also
                    // starts another service run if none is active, and that run reads again if
                    // readValues is still set.
                    if (EnterSync(false))
                    {
                        AnnounceService();
                        SetOutputs(0);
                        SetNextState(FbState.Done);

                        LeaveSync();
                        return;
                    }

                    // The lock is held by another thread: stay Idle and try again on the next
                    // call.
                    return;
                }

                // The list is empty, so a read is requested and Waiting waits for ExecuteAsync.
                readValues = true;
                StartService(); 
                return;
            }

            if (((!REQ) && RESET))
            {
                resetValues = true;
                StartService();
                return;
            }

            if ((REQ && RESET))
            {
                // Reported as an error in Done. It clears when both inputs go low.
                SetStatus(StatusCode.InvalidValue);
                SetOutputs(this.transferStatus);

                SetNextState(FbState.Done);
            }
        }

        private void StateWaiting()
        {
            // Tried without blocking so the cycle never waits on another thread. If the lock is
            // busy, the same check repeats on the next call.
            if (EnterSync(false))
            {
                // An entry from the read is output as soon as it appears. Otherwise Done is
                // reached only after the run ends. For example, a read with no changes gives DONE
                // with the value outputs unchanged.
                if ((GetNumberOfStatisticValues() > 0))
                {
                    SetOutputs(0);
                    SetNextState(FbState.Done);
                }
                else
                {
                    if ((serviceInExecution == false))
                    {
                        SetOutputs(transferStatus);
                        SetNextState(FbState.Done);
                    }
                }

                LeaveSync();
            }
        }

        private void StateDone()
        {
            // With both inputs low the request is complete, and the request flags are cleared so
            // the next one starts fresh.
            if (((!REQ) && (!this.RESET)))
            {
                SetNextState(FbState.Idle);
                DONE = false;
                readValues = false;
                resetValues = false;
                return;
            }

            // REQ held with CHANGED_VALUE set goes back to Idle, which outputs the next entry on
            // the following call. Example: three queued entries come out on three Idle passes, one
            // every two calls. CHANGED_VALUE turns FALSE with the third unless the update thread
            // has flagged new data.
            if ((REQ && CHANGED_VALUE))
            {
                SetNextState(FbState.Idle);
                DONE = false;
            }
        }

        private void SetNextState(FbState state)
        {
            fbState = state;
        }

        private void SetStatus(StatusCode status)
        {
            transferStatus = ((UInt32)(status));
        }

        private void StartService()
        {
            BUSY = true;
            AnnounceService();
            SetNextState(FbState.Waiting);
        }

        private void AnnounceService()
        {
            // Only one service run at a time. While one is active, further announces are skipped
            // rather than queued.
            if ((serviceInExecution == false))
            {
                serviceInExecution = true;
                ServiceThread.AnnounceService(this);
            }
        }

        /// <summary>
        /// Passing false returns at once with a failed try instead of blocking; only the service
        /// and update threads pass true.
        /// </summary>
        private Boolean EnterSync(Boolean blockingWait)
        {
            if((blockingWait == false))
            {
                // A timeout of 0 returns at once, true only if the lock was free.
                return Monitor.TryEnter(sync, 0);
            }

            Monitor.Enter(sync);
            return true;
        }

        private void LeaveSync()
        {
            Monitor.Exit(sync);
        }

        private Int32 GetNumberOfStatisticValues()
        {
            return (statisticList.Count);
        }

        private ArStatisticValue GetNextDeviceStatistic()
        {
            // Precondition: the list is not empty. Every caller checks the count first.
            var result = statisticList[0];
            statisticList.RemoveAt(0);
            return result;
        }

        /// <summary>
        /// Status 0 sets DONE and outputs the next queued entry, if there is one. With no entry and
        /// a reset pending, all value outputs and CHANGED_VALUE are cleared. With neither, the
        /// outputs keep their last values. A nonzero status sets ERROR and touches no value
        /// outputs.
        /// </summary>
        private void SetOutputs(UInt32 status)
        {
            this.BUSY = false;
            this.STATUS = status;

            if ((status == 0))
            {
                DONE = true;
                ERROR = false;

                if ((GetNumberOfStatisticValues() > 0))
                {
                    ArStatisticValue value = GetNextDeviceStatistic();


                    // CHANGED_VALUE is cleared when the last entry is taken, unless the update
                    // thread has flagged new data since the last read.
                    if ((GetNumberOfStatisticValues() == 0) && (newStatisticAvailable == false))
                    {
                        CHANGED_VALUE = false;
                    }

                    this.STAT_NAME = Utils.GetIecString(value.StationName);
                    this.MISSED_FRAMES_ACTUAL = value.MissedFramesActual;
                    this.MISSED_FRAMES_TOTAL = value.MissedFramesTotal;
                    this.CONNECTION_COUNT = value.ConnectionCount;

                    return;
                } 
                
                if ((resetValues == true))
                {
                    this.STAT_NAME = Utils.GetIecString("");
                    this.MISSED_FRAMES_GLOBAL = 0;
                    this.MISSED_FRAMES_ACTUAL = 0;
                    this.MISSED_FRAMES_TOTAL = 0;
                    this.CONNECTION_COUNT = 0;
                    this.CHANGED_VALUE = false;
                }
                return;
            } 

            DONE = false;
            ERROR = true;
        }

        /// <summary>
        /// Merges by StationName under a blocking lock. A known station is replaced in place and a
        /// new one is appended. Example: list [A, B] with new values [B', C] gives [A, B', C], and
        /// A is still output first.
        /// </summary>
        private void CopyStatisticsToList(ArStatisticValue[] statisticValues)
        {
            EnterSync(true);

            foreach(var newElement in statisticValues)
            {
                bool found = false;
                for (int i = 0; i < statisticList.Count; i++)
                {
                    if (statisticList[i].StationName == newElement.StationName)
                    {
                        found = true;
                        // replace the elment in the list
                        statisticList[i] = newElement;
                        break;
                    }
                }

                if (!found)
                {
                    // add new
                    statisticList.Add(newElement);
                }
            }

            this.LeaveSync();
        }

        private void ClearStatisticList()
        {
            EnterSync(true);
            // Runs after the service reset has succeeded, so queued entries from before the reset
            // are discarded.
            statisticList.Clear();
            this.LeaveSync();
        }

        private void InitializeThread()
        {
            // Reset before the new thread starts, so a stop flag left by an earlier StopPlc does
            // not end the loop at once.
            stopUpdateThread = false;
            updateThread = new Thread(UpdateGlobalVariables);
            updateThread.Name = "AR_STATISTIC_ITERATE_GLOBAL";
            updateThread.Priority = ThreadPriority.Lowest;

            updateThread.Start();
        }

        private void UpdateGlobalVariables()
        {
            while (!stopUpdateThread)
            {
                // The loop also ends, with an error log, when the proxy is missing.
                if (!ReadMissedFramesGlobal())
                {
                    break;
                }

                Thread.Sleep(1000);
            }

            LogFinished();
        }

        private bool ReadMissedFramesGlobal()
        {
            bool success = true;

            if (service != null)
            {
                var newValue = service.ReadMissedFramesGlobal();
                // Only a changed value is written. A change to a nonzero value also sets
                // CHANGED_VALUE and newStatisticAvailable under the lock, telling a held REQ that
                // new data can be read.
                if (this.MISSED_FRAMES_GLOBAL != newValue)
                {
                    this.MISSED_FRAMES_GLOBAL = newValue;
                    if (newValue > 0)
                    {
                        EnterSync(true);
                        this.CHANGED_VALUE = true;
                        this.newStatisticAvailable = true;
                        this.LeaveSync();
                    }
                }
            }
            else
            {
                success = false;
                Log.Error("Service is not subscribed! Can not read number of missed frames.");
            }

            return success;
        }

        private void LogFinished()
        {
            Log.Debug("Thread '{0}' finished!", updateThread.Name);
        }

        /// <summary>
        ///  Method for subscribing to services. Services should be registered in this method.
        /// </summary>
        /// <param name="serviceManager">The ClientServiceManager can be used to register the services.</param>
        public override void SubscribeServices(ServiceManager serviceManager)
        {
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
                // Starts at NoError and is overwritten only when a call fails.
                SetStatus(StatusCode.NoError);

                if (readValues) 
                {
                    try
                    {
                        var statisticValues = service.ReadChanges();

                        // A read with no entries leaves the list and flags unchanged. Only a read
                        // with entries clears newStatisticAvailable and sets CHANGED_VALUE.
                        if (statisticValues.Length > 0)
                        {
                            this.newStatisticAvailable = false;
                            CopyStatisticsToList(statisticValues);
                            CHANGED_VALUE = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception in AR_STATISTIC_ITERATE: {0}", e);
                        SetStatus(StatusCode.InternalError);
                    }
                } 

                else if (resetValues)
                {
                    try
                    {
                        service.Reset();
                        // The local list is cleared only after the service reset returns without
                        // an exception.
                        ClearStatisticList();
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception in AR_STATISTIC_ITERATE: {0}", e);
                        SetStatus(StatusCode.InternalError);
                    }
                }

            }
            else
            {
                // Reported to the cycle through transferStatus once the run is marked finished
                // below.
                SetStatus(StatusCode.InitFailed);
                Log.Error("AR_STATISTIC_ITERATE: Service is not subscribed");
            }

            // Cleared at the end of each run, which lets StateWaiting reach Done and allows the
            // next announce.
            this.serviceInExecution = false;
        }
    }
}
