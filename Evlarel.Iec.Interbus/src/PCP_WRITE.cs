/*
 * Runs a PCP write request as a function block driven by a small state machine in __Process. Init
 * moves to Idle; a true REQ in Idle checks the ANY in-outs, takes a snapshot of address, reference
 * and data, and moves to Waiting while the write runs through the asynchronous service consumer
 * base. ExecuteAsync calls PcpWrite on the proxy and passes the result back through transferResult
 * and serviceExecuted, which StateWaiting polls on later cycles. DONE or ERROR, with status words
 * in ADD_ERROR, stay set until REQ goes false, which returns the block to Idle. A change of the
 * resource DCG counter re-runs initialization but keeps the current state.
 */
using System;
using Evlarel.Iec.Interbus.Internal;

using Iec61131.Engineering.Prototypes.Attributes;  //for all attributes exclude AsAttribute attributes
using Iec61131.Engineering.Prototypes.Common;      //for Asattributes
using Iec61131.Engineering.Prototypes.Conversions; //for ConversionsInformationAttribute class
using Iec61131.Engineering.Prototypes.Functions;   //for FunctionInformationAttribute class
using Iec61131.Engineering.Prototypes.Methods;     //for Method attributes 
using Iec61131.Engineering.Prototypes.Pragmas;     //for Pragma attributes 
using Iec61131.Engineering.Prototypes.Types;       //for Type attributes
using Iec61131.Engineering.Prototypes.Variables;   //for Variable attributes 

using System.Iec61131Lib;
using Eclr;
using TypeCode = Eclr.TypeCode;

using Evlarel.Io.Interbus.Services;

namespace Evlarel.Iec.Interbus
{
  /// <summary>
  /// FB for Client PCP_WRITE Services (E-Bus).
  /// </summary>
  [FunctionBlockAttribute()]
  [NotOverridableAttribute()]
  public class PCP_WRITE : Evlarel.System.Rsc.Services.AsyncServiceConsumerBase
  {

    #region inputs

    /// <summary>
    /// Initiate write 
    /// </summary>

    [InputAttribute()]
    [DataTypeAttribute("BOOL")]
    public bool REQ;

    /// <summary>
    /// Communications reference 
    /// </summary>

    [InputAttribute()]
    [DataTypeAttribute("INT")]
    public int ID;

    /// <summary>
    /// Length of SD_1 
    /// </summary>

    [InputAttribute()]
    [DataTypeAttribute("INT")]
    public int DATA_CNT;

    #endregion

    #region outputs

    /// <summary>
    /// Transfer completed 
    /// </summary>

    [OutputAttribute()]
    [DataTypeAttribute("BOOL")]
    public bool DONE;

    /// <summary>
    /// Error in transfer 
    /// </summary>

    [OutputAttribute()]
    [DataTypeAttribute("BOOL")]
    public bool ERROR;

    #endregion

    #region inouts

    /// <summary>
    /// Add. Error Info.
    /// </summary>

    [InOutAttribute()]
    [DataTypeAttribute("ANY")]
    public Any ADD_ERROR;

    /// <summary>
    /// V_offset (3 Bytes)
    /// </summary>

    [InOutAttribute()]
    [DataTypeAttribute("ANY")]
    public Any VAR_1;

    /// <summary>
    /// S_Data
    /// </summary>

    [InOutAttribute()]
    [DataTypeAttribute("ANY")]
    public Any SD_1;

    #endregion

    /// <summary>
    /// Last DCG counter value seen; it starts at 0, so the first cycle with a nonzero counter runs
    /// InitAfterDcg.
    /// </summary>
    private int dcgCounter;

    private PcpServiceProxy service;
    private FbState fbState;
    /// <summary>
    /// Set by ExecuteAsync once a result is stored, and cleared by StateIdle before announcing and
    /// by StateWaiting when the result is used.
    /// </summary>
    private bool serviceExecuted;

    /// <summary>
    /// Element type and count of the ANY in-outs as found by CheckTypes; CheckTypeOfArray writes
    /// them only on success, so after a failed check they keep earlier values.
    /// </summary>
    private TypeCode addErrorTypeCode;
    private int addErrorLength;
    private TypeCode var1TypeCode;
    private int var1Length;
    private TypeCode sd1TypeCode;
    private int sd1BufferLength;

    /// <summary>
    /// Request snapshot taken by GetInputs, so ExecuteAsync works on the values from the REQ cycle
    /// and not on inputs changed later.
    /// </summary>
    private ObjectAddress transferObjectAddress;
    private int transferId;
    private byte[] transferInData;
    /// <summary>
    /// Written by ExecuteAsync and read by StateWaiting only after serviceExecuted is seen.
    /// </summary>
    private InterbusResult transferResult;

    /// <summary>
    /// Initialization of the FB.
    /// </summary>
    [InitializationAttribute()]
    public void __Init()
    {
      this.fbState = FbState.Init;
      this.serviceExecuted = false;

      // The proxy is only created here; SubscribeServices initializes it through the service
      // manager.
      this.service = new PcpServiceProxy();
    }

    /// <summary>
    /// Body of the FB. Here it calls the state automat.
    /// </summary>
    [ExecutionAttribute()]
    public void __Process()
    {
      // The DCG check runs before the switch, so the restored state is handled in the same cycle.
      if (this.CheckForDcg())
      {
        this.InitAfterDcg();
      }

      switch (this.fbState)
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

    #region automat

    private void StateInit()
    {
      this.SetNextState(FbState.Idle);
    }

    private void StateIdle()
    {
      // REQ is read as a level; since StateDone needs REQ false to come back here, REQ must drop
      // once between two requests.
      if (this.REQ)
      {
        bool inputsOkay = this.CheckTypes();

        if (!inputsOkay)
        {
          // A failed type check ends in Done with ERROR already set, so the caller sees it until
          // REQ drops.
          this.SetNextState(FbState.Done);
          return;
        }

        bool inputsHaveCorrectState = this.GetInputs();

        if (!inputsHaveCorrectState)
        {
          // Reached when DATA_CNT is zero, negative or larger than SD_1 holds in bytes.
          this.InternalFbError(IbStatusCode.FbError, IbStatusCode.InvalidDataAmount);
          this.SetNextState(FbState.Done);
          return;
        }

        // The flag is cleared and Waiting set before announcing, so ExecuteAsync finds Waiting and
        // stores its result, and an old flag cannot end the new wait.
        this.serviceExecuted = false;

        this.SetNextState(FbState.Waiting);

        Eclr.Pcos.ServiceThread.AnnounceService(this);
      }

    }

    private void StateWaiting()
    {
      if (this.serviceExecuted)
      {
        this.serviceExecuted = false;

        this.SetOutputs(this.transferResult);

        this.SetNextState(FbState.Done);
      }

    }

    private void StateDone()
    {
      if (!this.REQ)
      {
        this.ResetOutputs();
        this.SetNextState(FbState.Idle);
      }
    }

    /// <summary>
    /// Does nothing: Error is entered only when ExecuteAsync finds the service uninitialized, and
    /// InitAfterDcg is the only way out.
    /// </summary>
    private void StateError()
    {

    }

    private void SetNextState(FbState state)
    {
      this.fbState = state;
    }

    #endregion

    /// <summary>
    /// Checks ADD_ERROR (WORD array of at least ADD_ERROR_LENGTH_WORD), then VAR_1 (WORD array of
    /// at least two), then SD_1 (BYTE or WORD array), stopping at the first failure and reporting
    /// only that one.
    /// </summary>
    private bool CheckTypes()
    {
      bool retVal = false;

      bool addErrorTypeIsOk = false;
      bool var1TypeIsOk = false;
      bool sd1TypeIsOk = false;

      if (Utils.CheckTypeOfArray(this.ADD_ERROR, ref this.addErrorTypeCode, ref this.addErrorLength))
      {
        if ((this.addErrorTypeCode == TypeCode.UInt16) && (this.addErrorLength >= IBConstants.ADD_ERROR_LENGTH_WORD))
        {
          addErrorTypeIsOk = true;
          if (Utils.CheckTypeOfArray(this.VAR_1, ref this.var1TypeCode, ref this.var1Length))
          {
            if ((this.var1TypeCode == TypeCode.UInt16) && (this.var1Length >= 2))
            {
              var1TypeIsOk = true;
              if (Utils.CheckTypeOfArray(this.SD_1, ref this.sd1TypeCode, ref this.sd1BufferLength))
              {
                if ((this.sd1TypeCode == TypeCode.Byte) || (this.sd1TypeCode == TypeCode.UInt16))
                {
                  sd1TypeIsOk = true;
                  retVal = true;
                } 
              }
            }
          }
        }
      }

      if (!addErrorTypeIsOk)
      {
        // Only the flags are set because status words cannot be written into an ADD_ERROR of the
        // wrong type or size.
        this.DONE = false;
        this.ERROR = true;
      }
      else if (!var1TypeIsOk)
      {
        this.InternalFbError(IbStatusCode.FbError, IbStatusCode.WrongTypeVar1);
      }
      else if (!sd1TypeIsOk)
      {
        this.InternalFbError(IbStatusCode.FbError, IbStatusCode.WrongTypeSd1);
      }

      return retVal;
    }

    /// <summary>
    /// Builds a result as if the service had returned it, so local failures reach the outputs by
    /// the same path as a failed transfer.
    /// </summary>
    private void InternalFbError(IbStatusCode statusCode1, IbStatusCode statusCode2)
    {
      InterbusResult transferResult;
      transferResult.Result = (ushort)statusCode1;
      transferResult.AdditionalErrorInfo = (ushort)statusCode2;

      this.SetOutputs(transferResult);
    }

    private bool GetInputs()
    {
     bool sizesAreOk = false;

     // DATA_CNT counts bytes and must be 1 to the SD_1 size in bytes (two a word); zero or negative is rejected.
     if ((this.DATA_CNT > 0) && (this.DATA_CNT <= (this.sd1TypeCode == TypeCode.UInt16 ? 2 : 1) * this.sd1BufferLength))
     {
       // CopyAnyToWordArray replaces this one-element array with var1Length words, so index 1
       // exists because CheckTypes required two. For example, VAR_1 = [0x5FFF, 0x0001] gives index
       // 0x5FFF and subindex 1; only the low byte of word 1 is kept.
       ushort[] address = new ushort[1];
       Utils.CopyAnyToWordArray(this.VAR_1, ref address, this.var1Length, this.var1TypeCode);
        this.transferObjectAddress.Index = address[0];
        this.transferObjectAddress.Subindex = (byte)address[1];
        this.transferId = this.ID;
        // Only DATA_CNT bytes are copied; for a WORD SD_1 each word's bytes are swapped, so
        // DATA_CNT 3 takes both bytes of word 0 and only the second memory byte of word 1.
        Utils.CopyAnyToByteArray(this.SD_1, ref this.transferInData, this.DATA_CNT, this.sd1TypeCode);

        sizesAreOk = true;
     }

     return sizesAreOk;
    }

    private void SetOutputs(InterbusResult result)
    {
      if (result.Result != (ushort)IbStatusCode.None)
      {
        this.DONE = false;
        this.ERROR = true;
        // All ADD_ERROR_LENGTH_WORD words are written, which CheckTypes made sure ADD_ERROR can
        // hold; words after the first two stay zero.
        ushort[] statusCodes = new ushort[IBConstants.ADD_ERROR_LENGTH_WORD];
        statusCodes[0] = result.Result;
        statusCodes[1] = result.AdditionalErrorInfo;

        Utils.CopyWordArrayToAny(this.ADD_ERROR, statusCodes, this.addErrorTypeCode);
      }
      else
      {
        this.DONE = true;
        this.ERROR = false;
      }
 
    }

    private void ResetOutputs()
    {
      this.DONE = false;
      this.ERROR = false;
    }

    private bool CheckForDcg()
    {
      bool dcgFlagChanged = false;

      int currDcgCounter = Eclr.Pcos.Resource.GetDCGCounter();

      if (currDcgCounter != this.dcgCounter)
      {
        dcgFlagChanged = true;

        this.dcgCounter = currDcgCounter;
      }

      return dcgFlagChanged;
    }

    /// <summary>
    /// StateInit moves to Idle, and then the earlier state is restored, so a pending Waiting or
    /// Done survives the DCG change; Error becomes Idle instead.
    /// </summary>
    private void InitAfterDcg()
    {
      FbState oldState = this.fbState;

      this.StateInit();

      if (this.fbState != FbState.Error)
      {
        if (oldState == FbState.Error)
        {
          this.SetNextState(FbState.Idle);
        }
        else
        {
          this.SetNextState(oldState);
        }
      }
    }

    #region functions of asynchronous service consumer base

    /// <summary>
    /// Subscribes the service proxy.
    /// </summary>
    /// <param name="serviceManager">The service manager.</param>
    public override void SubscribeServices(Evlarel.System.Rsc.Services.ServiceManager serviceManager)
    {
      // Initializes the proxy only when the manager does not already report it as initialized, so
      // repeated subscriptions leave it as it is.
      if (!serviceManager.IsServiceInitialized(this.service))
      {
        serviceManager.InitializeService(this.service);
      }
    }

    /// <summary>
    /// Execute asynchronous operation.
    /// </summary>
    public override void ExecuteAsync()
    {
      if (this.service.IsInitialized())
      {
        try
        {
          // The reference is narrowed to a byte, so only its low 8 bits are sent; for example ID
          // 257 goes out as 1.
          InterbusResult transferResult = this.service.PcpWrite((byte)this.transferId, (byte)PriorityFlag.LowPriority, this.transferObjectAddress, this.transferInData);

          // The result is kept only while the block is still Waiting; otherwise it is dropped and
          // the outputs are not touched.
          if (this.fbState == FbState.Waiting)
          {
            this.transferResult = transferResult;
            this.serviceExecuted = true;
          }
        }
        catch (Exception e)
        {
          Eclr.Log.Error("PCP_WRITE Exception: {0}", e);
          // This path sets the outputs and Done directly, so StateWaiting never sees
          // serviceExecuted for this request.
          InternalFbError(IbStatusCode.FbError, IbStatusCode.InternalError);
          this.SetNextState(FbState.Done);
        }
      }
      else
      {
        Eclr.Log.Error("PCP_WRITE: Failed to subscribe service!");
        InternalFbError(IbStatusCode.FbError, IbStatusCode.InternalError);
        // The block stays in Error until the DCG counter changes, because StateError has no exit.
        this.SetNextState(FbState.Error);
      }
    }

    #endregion

  }
}
