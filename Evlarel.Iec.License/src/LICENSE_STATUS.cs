/*
 * Asks a license service whether a firm, product and feature code triple is licensed, and reports
 * the answer through DONE, BUSY, ERROR and STATUS. __Process runs a state machine once per call.
 * Idle copies the inputs when REQ is set, starts a timer and announces the block to ServiceThread.
 * Waiting polls for the result that the ExecuteAsync override stores in transferStatus and
 * serviceExecuted. Done keeps the outputs until REQ drops. SubscribeServices must initialize the
 * proxy before ExecuteAsync can query it.
 */
using System;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Pragmas;
using Eclr;
using Eclr.Pcos;
using Evlarel.System.Rsc.Services;
using Evlarel.System.Lm.Services;

namespace Evlarel.Iec.License
{
  [FunctionBlock]
  [NotOverridable]
  public class LICENSE_STATUS : AsyncServiceConsumerBase
  {
    #region Variables

    // Inputs
    [Input]
    [DataType("BOOL")]
    public bool REQ;

    [Input]
    [DataType("UDINT")]
    public uint FIRM_CODE;

    [Input]
    [DataType("UDINT")]
    public uint PRODUCT_CODE;

    [Input]
    [DataType("UDINT")]
    public uint FEATURE_CODE;

    // Outputs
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
    [DataType("INT")]
    public int STATUS;

    // Internal variables
    private FbState fbState;
    /// <summary>
    /// Set by ExecuteAsync only after a successful query, and after transferStatus has been stored;
    /// StateWaiting polls it to tell that a result is ready.
    /// </summary>
    private bool serviceExecuted;
    /// <summary>
    /// Timeout in milliseconds, compared against the elapsed time in IsTimeoutReached.
    /// </summary>
    private ulong timeoutValue;
    private DateTime serviceStartTimestamp;
    private LicenseStatusServiceProxy service;
    /// <summary>
    /// Copies of the inputs taken when a request starts, so input changes while Waiting do not
    /// alter the query that was sent.
    /// </summary>
    private uint transferFirmCode;
    private uint transferProductCode;
    private uint transferFeatureCode;
    private StatusCode transferStatus;

    #endregion

    #region Definitions

    // Firm code for LannoRel systems
    private uint firmCodeLannoRel = 6000217;

    // Internal FB states
    private enum FbState
    {
      Idle,
      Waiting,
      Done,
      Error
    }

    // Supported status codes
    private enum StatusCode
    {
      LicenseNotChecked = 0,
      LicenseValid = 1,
      LicenseInvalid = 2,
      ServiceTimeout = 101,
      ServiceSubscriptionFailed = 102,
      ServiceException = 103
    }

    #endregion

    #region Methods

    /// <summary>
    /// Resets the machine to Idle and creates the proxy, which SubscribeServices initializes later.
    /// </summary>
    [Initialization]
    public void __Init()
    {
      // Set internal state
      this.fbState = FbState.Idle;

      // Clear variables 
      this.serviceExecuted = false;

      // Set service timeout
      this.timeoutValue = 6000;

      // Initialize service consumers
      this.service = new LicenseStatusServiceProxy();
    }

    [Execution]
    public void __Process()
    {
      // Execute state machine
      switch (this.fbState)
      {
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
      }
    }

    private void StateIdle()
    {
      // Idle is reached again only after REQ drops in Done, so holding REQ high starts just one
      // check.
      if (this.REQ)
      {
        // Read inputs
        this.GetInputs();

        // Clear variables 
        this.serviceExecuted = false;

        // Set outputs
        this.BUSY = true;

        // Start timer
        this.StartTimer();

        // Announce asynchronous service
        ServiceThread.AnnounceService(this);

        // Set next state
        this.SetNextState(FbState.Waiting);
      }
    }

    private void StateWaiting()
    {
      // The timeout is checked only while no result has arrived; after a timeout the state is
      // Done, which does not read a late result.
      if (this.serviceExecuted)
      {
        // Set outputs
        this.SetOutputs(transferStatus);

        // Set next state
        this.SetNextState(FbState.Done);
      }
      else
      {
        if (this.IsTimeoutReached())
        {
          // FB error
          this.InternalFbError(StatusCode.ServiceTimeout);

          // Set next state
          this.SetNextState(FbState.Done);
        }
      }
    }

    private void StateDone()
    {
      // Outputs stay latched while REQ is high and are cleared once it goes low, ready for the
      // next request.
      if (!this.REQ)
      {
        // Clear outputs
        this.ResetOutputs();

        // Set next state
        this.SetNextState(FbState.Idle);
      }
    }

    /// <summary>
    /// Entered from ExecuteAsync on an exception or a failed subscription; it takes no action, so
    /// the error outputs set there remain.
    /// </summary>
    private void StateError()
    { }

    private void SetNextState(FbState state)
    {
      this.fbState = state;
    }

    private void InternalFbError(StatusCode errorStatus)
    {
      this.SetOutputs(errorStatus);
    }

    private void GetInputs()
    {
      // Get input data
      this.transferFirmCode = this.FIRM_CODE;

      // Handling special case for Firm Code
      if (transferFirmCode == 0)
      {
        // A firm code of 0 is replaced by firmCodeLannoRel before the query.
        transferFirmCode = this.firmCodeLannoRel;
      }

      this.transferProductCode = this.PRODUCT_CODE;
      this.transferFeatureCode = this.FEATURE_CODE;
    }

    private void SetOutputs(StatusCode status)
    {
      // Set outputs
      this.BUSY = false;

      // Both license answers count as a completed check: LicenseInvalid (2) gives DONE=true,
      // ERROR=false, STATUS=2, while ServiceTimeout (101) gives DONE=false, ERROR=true,
      // STATUS=101.
      if ((status == StatusCode.LicenseValid) || (status == StatusCode.LicenseInvalid))
      {
        this.DONE = true;
        this.ERROR = false;
      }
      else
      {
        this.DONE = false;
        this.ERROR = true;
      }

      this.STATUS = (int)status;
    }

    private void ResetOutputs()
    {
      // Clear outputs
      this.DONE = false;
      this.BUSY = false;
      this.ERROR = false;
      this.STATUS = (int)StatusCode.LicenseNotChecked;
    }

    private void StartTimer()
    {
      this.serviceStartTimestamp = DateTime.Now;
    }

    private bool IsTimeoutReached()
    {
      // Check timeout
      bool timeoutReached = false;
      TimeSpan passedTime = (DateTime.Now).Subtract(this.serviceStartTimestamp);

      // With timeoutValue 6000, an elapsed time of 6000 ms counts as timed out because the test is
      // >=, while 5999 ms does not.
      if (passedTime.TotalMilliseconds >= this.timeoutValue)
      {
        timeoutReached = true;
      }

      return timeoutReached;
    }

    #endregion

    public override void SubscribeServices(ServiceManager serviceManager)
    {
      // Subscribe services
      if (!serviceManager.IsServiceInitialized(service))
      {
        // Initializes the proxy only if this ServiceManager has not done so already; ExecuteAsync
        // checks IsInitialized and reports ServiceSubscriptionFailed (102) when initialization did
        // not succeed.
        serviceManager.InitializeService(service);
      }
    }

    public override void ExecuteAsync()
    {
      // Check subscribed
      if (this.service.IsInitialized())
      {
        // A true reply maps to LicenseValid and false to LicenseInvalid.
        try
        {
          // Execute service
          if (this.service.GetLicenseStatus(this.transferFirmCode,
                                            this.transferProductCode,
                                            this.transferFeatureCode) == true)
          {
            this.transferStatus = StatusCode.LicenseValid;
          }
          else
          {
            this.transferStatus = StatusCode.LicenseInvalid;
          }

          // Buffer service outputs
          this.serviceExecuted = true;
        }
        catch (Exception ex)
        {
          // On an exception the outputs are written here and the state moves to Error, bypassing
          // StateWaiting; serviceExecuted stays false.
          Log.Error("LICENCE_STATUS Exception: {0}", ex);

          // Buffer FB outputs
          this.InternalFbError(StatusCode.ServiceException);

          // Set next state
          this.SetNextState(FbState.Error);
        }
      }
      else
      {
        Log.Error("LICENCE_STATUS: Failed to subscribe service!");

        // Buffer FB outputs
        this.InternalFbError(StatusCode.ServiceSubscriptionFailed);

        // Set next state
        this.SetNextState(FbState.Error);
      }
    }
  }
}
