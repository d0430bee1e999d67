using Eclr;
using Eclr.Pcos;
using Iec61131.Engineering.Prototypes;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Variables;

namespace Evlarel.System.Rsc.Services
{
    /// <summary>
    /// Implements the FB based consumer for services. Derive your consumer from this class to call services
    /// asynchronously.
    /// </summary>
    public class ServiceFunctionBlockBase : AsyncServiceConsumerBase
    {
        // Inputs
        // Set REQ to true to start the FB
        [Input]
        [DataType("BOOL")]
        public bool REQ;

        // Outputs
        // DONE: OUT Successfully executed the task
        [Output]
        [DataType("BOOL")]
        public bool DONE;

        // BUSY: OUT The FB is still busy with an execution
        [Output]
        [DataType("BOOL")]
        public bool BUSY;

        // ERROR: OUT The FB is not started due to an initialization error or the FB encountered an error while executing its task
        [Output]
        [DataType("BOOL")]
        public bool ERROR;

        /// <summary>
        /// A new block starts in Init, so its first Process call checks the initial conditions
        /// before any request can start.
        /// </summary>
        private State fbState = State.Init;
        private bool serviceExecuted = false;
        /// <summary>
        /// Holds the last DCG counter value seen; it starts at 0, so the first Process call runs
        /// InitAfterDcg whenever the resource counter is not 0.
        /// </summary>
        private int dcgCounter = 0;

        public enum State
        {
            Init,
            Idle,
            Waiting,
            Done,
            Error,
            // Names the blocks use: a failed service call is picked up by Waiting like any result,
            // a result set without a call is latched by Done, and a block without its service waits in Error.
            ASYNC_EXECUTION_FAILED = Waiting,
            SERVICE_RESULT = Done,
            COLD_RESTARTING = Error
        };

        /// <summary>
        /// Resets to Init, which is the only way out of the Error state apart from a DCG change.
        /// </summary>
        public void Init()
        {
            serviceExecuted = false;

            fbState = State.Init;
        }

        /// <summary>
        /// Runs one state per call. A changed DCG counter is handled first, so the switch sees the
        /// state chosen after re-initialization.
        /// </summary>
        public void Process()
        {
            if (CheckForDcg())
            {
                InitAfterDcg();
            }

            switch (fbState)
            {
                case State.Init:
                    StateInit();
                    break;
                case State.Idle:
                    StateIdle();
                    break;
                case State.Waiting:
                    StateWaiting();
                    break;
                case State.Done:
                    StateDone();
                    break;
                case State.Error:
                    StateError();
                    break;
            }
        }

        private void StateInit()
        {
            if (CheckInitialConditions())
            {
                SetNextState(State.Idle);
            }
            else
            {
                SetNextState(State.Error);
            }
        }

        /// <summary>
        /// BUSY and the cleared flag are set before the service is announced, so a completion
        /// reported during announcement is not lost or overwritten.
        /// </summary>
        private void StateIdle()
        {
            if (CheckServiceStart())
            {
                BUSY = true;
                serviceExecuted = false;
                SetNextState(State.Waiting);

                ServiceThread.AnnounceService(this);
            }
        }

        /// <summary>
        /// Waits until a derived class calls SetServiceExecuted(true); the outputs are only set
        /// once that happens.
        /// </summary>
        private void StateWaiting()
        {
            if (serviceExecuted)
            {
                SetOutputs();
                SetNextState(State.Done);
            }
        }

        /// <summary>
        /// Outputs stay latched until CheckFBReset is true, which by default means REQ has gone
        /// false. A new request then needs a rising edge on REQ.
        /// </summary>
        private void StateDone()
        {
            if (CheckFBReset())
            {
                ResetOutputs();
                SetNextState(State.Idle);
            }
        }

        private void StateError()
        {
            // Do nothing here, FB has to be resetted via Init()
        }

        #region Overridable methods

        // Change FB state in derived classes
        public void SetNextState(State value)
        {
            this.fbState = value;
        }

        /// <summary>
        ///  Implement this method by setting an indicator when the service has been executed
        /// e.g. serviceExecuted=True;
        /// </summary>
        public void SetServiceExecuted(bool value)
        {
            this.serviceExecuted = value;
        }

        /// <summary>
        /// Call this method in derived SetOutputs() method for service fb's that can only assume the states
        /// Done or Error. In derived FBs set some variable to true when the service was executed. Then use this base method.
        /// </summary>
        public void SetBaseOutputs()
        {
            BUSY = false;
            // ERROR is only ever set here, never cleared, so a failed result stays visible until
            // ResetBaseOutputs runs.
            if (GetServiceResult() != 0)
            {
                ERROR = true;
            }
            // DONE is the inverse of ERROR, so exactly one of them is true after a run.
            DONE = !ERROR;
        }

        /// <summary>
        /// Call this method in derived ResetOutputs() method for service fb's that can only assume the states
        /// Done or Error.
        /// </summary>
        public void ResetBaseOutputs()
        {
            BUSY = false;
            DONE = false;
            ERROR = false;
        }

        // Specify additional initial conditions
        public virtual bool CheckInitialConditions()
        {
            // No additional initial condition
            return true;
        }

        // Specify service start if REQ = True
        public virtual bool CheckServiceStart()
        {
            return (REQ == true) ? true : false;
        }

        // Specify FB reset if REQ = False         
        public virtual bool CheckFBReset()
        {
            return (REQ == false) ? true : false;
        }

		/// <summary>
		/// Specify your outputs like this:
		/// BUSY = false;
		///	if (GetServiceResult()== 0) { DONE = true; }
		///	else { ERROR = true; }
		/// </summary>
		public virtual void SetOutputs()
        {
			SetBaseOutputs();
		}

		/// <summary>
		/// Specify your outputs like this:
		/// BUSY = false;
		/// DONE = false;
		/// ERROR = false;
		/// </summary>
		public virtual void ResetOutputs()
		{
			ResetBaseOutputs();
		}

		/// <summary>
		/// Return the result from the service who has to be set in the service. 
        /// </summary>
        public virtual int GetServiceResult()
        {
            return 0;
        }

        #endregion Overridable methods

        #region AsyncServiceConsumerBase member implementation

        public override void SubscribeServices(ServiceManager serviceManager)
        {
            // No services to subscribe. Derived classes should call here the extended Service.
        }

        public override void ExecuteAsync()
        {
            // No code for service defined. Derived classes implement here their service.
        }

        #endregion

        #region Private helper functions

        private bool CheckForDcg()
        {
            bool dcgState = false;
            int readDcgCounter = Resource.GetDCGCounter();
            if (readDcgCounter != dcgCounter)
            {
                dcgState = true;
                dcgCounter = readDcgCounter;
            }
            return dcgState;
        }

        /// <summary>
        /// Re-checks the initial conditions after a DCG. On success the block keeps its previous
        /// state, except that Error becomes Idle. If the check fails, the block stays in Error.
        /// </summary>
        private void InitAfterDcg()
        {
            State nextState = this.fbState;

            StateInit();

            if (this.fbState != State.Error)
            {
                if (nextState == State.Error)
                {
                    SetNextState(State.Idle);
                }
                else
                {
                    SetNextState(nextState);
                }
            }
        }

        #endregion
    }
}
