/*
 * Runs one request/response exchange with the Axioline master service each time REQ is raised, as
 * a cyclic function block driven by a small state machine. __Process first checks the resource DCG
 * counter and then dispatches on fbState: Idle validates SD_1 and RD_1 and packs SD_1 into
 * transferTxBuffer as words, Waiting polls serviceExecuted, and Done waits for REQ to fall. The
 * service call runs in ExecuteAsync after StateIdle announces the block to ServiceThread.
 * ExecuteAsync stores transferStatus and transferRxBuffer and sets serviceExecuted last, and
 * StateWaiting reads that flag. STATUS carries either the service status or an AxControlStatus
 * code.
 */
using System;
using System.Iec61131Lib;

using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Variables;

using Eclr;
using Eclr.Pcos;

using Ade.CommonRemoting.Commons.Core;
using Ade.CommonRemoting.Commons.Helpers;
using Ade.CommonRemoting.Commons.Types;

using Evlarel.System.Rsc.Core;
using Evlarel.System.Rsc.Services;
using Evlarel.System.Rsc.Config.XmlNameHandling;

using Evlarel.Io.Axioline.Services;

using TypeCode = Eclr.TypeCode;

namespace Evlarel.Iec.Axioline
{
  /// <summary>
  /// Codes the block writes to STATUS itself; InternalFbError casts them to WORD, while a zero
  /// status from the service means success.
  /// </summary>
  public enum AxControlStatus
  {
    ParameterError = 0x905,
    InvalidTypeSD1 = 0x90a,
    BufferToSmallRD1 = 0x90b,
    InvalidTypeRD1 = 0x90c,
    Timeout = 0x90e,
    InternalError = 0x90f
  }

  [FunctionBlock]
  [NotOverridable]
  public class AX_CONTROL : AsyncServiceConsumerBase
  {
    [Input]
    [DataType("BOOL")]
    public bool REQ;

    [Output]
    [DataType("BOOL")]
    public bool NDR;

    [InOut]
    [DataType("ANY")]
    public Any SD_1;

    [InOut]
    [DataType("ANY")]
    public Any RD_1;

    [Output]
    [DataType("BOOL")]
    public bool ERROR;

    [Output]
    [DataType("WORD")]
    public UInt16 STATUS;

    // Private variables

    private int dcgCounter;
    /// <summary>
    /// Created in __Init; SubscribeServices registers it with the service manager, and ExecuteAsync
    /// calls it only while IsInitialized reports true.
    /// </summary>
    private AxioMasterServiceProxy service;

    private TypeCode sd1TypeCode;
    /// <summary>
    /// Capacity of SD_1 in words, set by CheckTypes: a BYTE array of 11 elements counts as (11 + 1)
    /// / 2 = 6 words.
    /// </summary>
    private int sd1BufferLength;

    private TypeCode rd1TypeCode;
    /// <summary>
    /// Capacity of RD_1 in words, converted the same way; SetOutputs compares it with the number of
    /// words received.
    /// </summary>
    private int rd1BufferLength;


    // FB-state
    private FbState fbState;
    /// <summary>
    /// Completion flag: ExecuteAsync sets it after storing the result, and StateWaiting consumes
    /// and clears it.
    /// </summary>
    private bool serviceExecuted;

    // Service-communication
    private UInt16 transferStatus;
    /// <summary>
    /// Words to send, built by GetInputs from SD_1 including its two header words.
    /// </summary>
    private UInt16[] transferTxBuffer;
    private UInt16[] transferRxBuffer;

    ~AX_CONTROL()
    {
    }

    [Initialization]
    public void __Init()
    {
      SetNextState(FbState.Init);

      serviceExecuted = false;

      // Stores the current counter so the first CheckForDcg in __Process sees no change.
      dcgCounter = Resource.GetDCGCounter();
      service = new AxioMasterServiceProxy();
    }

    [Execution]
    public void __Process()
    {
      // A change of the resource DCG counter since the last cycle reruns initialization but keeps
      // the current state (see InitAfterDcg).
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

    private void StateInit()
    {
      SetNextState(FbState.Idle);
    }

    private void StateIdle()
    {
      // REQ is read as a level: a request starts on the first cycle REQ is high in Idle, and
      // StateDone needs REQ to fall before another one can start.
      if (REQ)
      {
        // On failure CheckTypes has already set ERROR and STATUS, so only the state changes here.
        if (CheckTypes() == false)
        {
          SetNextState(FbState.Done);
        }
        else
        {
          // Fails when the length in SD_1's header exceeds SD_1's capacity, e.g. a second word of
          // 5 gives 7 words against a capacity of 6.
          if (GetInputs() == false)
          {
            InternalFbError(AxControlStatus.ParameterError);
            SetNextState(FbState.Done);
          }
          else
          {
            // Cleared before announcing, so StateWaiting reacts only to the flag set by the
            // ExecuteAsync run for this request.
            serviceExecuted = false;
            SetNextState(FbState.Waiting);
            ServiceThread.AnnounceService(this);
          }
        }
      }
    }

    private void StateWaiting()
    {
      if (serviceExecuted)
      {
        // Service has completed
        serviceExecuted = false;
        // A status of 0 copies transferRxBuffer into RD_1; any other value is reported as an error
        // in STATUS.
        SetOutputs(transferStatus);
        SetNextState(FbState.Done);
      }
    }

    /// <summary>
    /// Runs on every cycle after a request, so NDR and ERROR stay high for just the one cycle after
    /// SetOutputs set them, while STATUS keeps its value until REQ goes false.
    /// </summary>
    private void StateDone()
    {
      // Reset outputs
      NDR = false;
      ERROR = false;

      if (REQ == false)
      {
        // Client has done its reaction on the ready information
        STATUS = 0;
        SetNextState(FbState.Idle);
      }
    }

    /// <summary>
    /// Does nothing; the block leaves Error only through InitAfterDcg, after the DCG counter
    /// changes.
    /// </summary>
    private void StateError()
    {

    }

    // Help methods

    private bool CheckForDcg()
    {
      bool newDcg = false;
      // Returns true once per change of the resource counter and records the new value.
      int newDcgCounter = Resource.GetDCGCounter();
      if (newDcgCounter != dcgCounter)
      {
        newDcg = true;
        dcgCounter = newDcgCounter;
      }

      return newDcg;
    }

    private void InitAfterDcg()
    {
      // Saved because StateInit overwrites fbState; Idle, Waiting and Done are restored and Error
      // becomes Idle. Example: a change during Waiting keeps the block waiting for the pending
      // result.
      FbState tempState = fbState;
      StateInit();
      if (fbState != FbState.Error)
      {
        if (tempState == FbState.Error)
        {
          SetNextState(FbState.Idle);
        }
        else
        {
          SetNextState(tempState);
        }
      }
    }

    private void SetNextState(FbState state)
    {
      fbState = state;
    }

    private bool CheckTypes()
    {
      bool result = false;

      bool sd1Passed = false;
      bool rd1Passed = false;

      // Accepts only IEC arrays and reports the element type and the declared maximum length.
      if (Utils.CheckTypeOfArray(SD_1, ref sd1TypeCode, ref sd1BufferLength))
      {
        if (sd1TypeCode == TypeCode.Byte || sd1TypeCode == TypeCode.UInt16)
        {
          if (sd1TypeCode == TypeCode.Byte)
          {
            sd1BufferLength = (sd1BufferLength + 1) / 2;
          }
          sd1Passed = true;

          // RD_1 is checked only once SD_1 has passed, so a bad SD_1 is reported as InvalidTypeSD1
          // even when RD_1 is also wrong.
          if (Utils.CheckTypeOfArray(RD_1, ref rd1TypeCode, ref rd1BufferLength))
          {
            if (rd1TypeCode == TypeCode.Byte || rd1TypeCode == TypeCode.UInt16)
            {
              if (rd1TypeCode == TypeCode.Byte)
              {
                rd1BufferLength = (rd1BufferLength + 1) / 2;
              }
              rd1Passed = true;
              result = true;
            }
          }
        }
      }

      if (!sd1Passed)
      {
        InternalFbError(AxControlStatus.InvalidTypeSD1);
      }
      else if (!rd1Passed)
      {
        InternalFbError(AxControlStatus.InvalidTypeRD1);
      }

      return result;
    }

    private void InternalFbError(AxControlStatus status)
    {
      UInt16 reason = (UInt16)status;
      // A non-zero reason makes SetOutputs set ERROR and STATUS without touching RD_1.
      SetOutputs(reason);
    }

    private bool GetInputs()
    {
      bool result = false;
      int dataLen = Utils.GetDataLen(SD_1, sd1TypeCode);

      if (dataLen <= sd1BufferLength)
      {
        // Copies exactly dataLen words, so the two header words are sent along with the data.
        Utils.CopyAnyToWordArray(SD_1, out transferTxBuffer, dataLen, sd1TypeCode);
        result = true;
      }
      return result;
    }

    private void SetOutputs(UInt16 status)
    {
      if (status != 0)
      {
        STATUS = status;
        NDR = false;
        ERROR = true;
      }
      else
      {
        // Both values are word counts; if the response is longer than RD_1, nothing is copied and
        // BufferToSmallRD1 is reported.
        if (transferRxBuffer.Length > rd1BufferLength)
        {
          STATUS = (UInt16)AxControlStatus.BufferToSmallRD1;
          NDR = false;
          ERROR = true;
        }
        else
        {
          NDR = true;
          ERROR = false;
          Utils.CopyWordArrayToAny(RD_1, transferRxBuffer, rd1TypeCode);
        }
      }
    }

    public override void SubscribeServices(ServiceManager serviceManager)
    {
      if (serviceManager.IsServiceInitialized(service) == false)
      {
        serviceManager.InitializeService(service);
      }
    }

    public override void ExecuteAsync()
    {
      if (service.IsInitialized())
      {
        try
        {
          UInt16 transferResult_Status = 0;
          UInt16[] transferRxBuffer;
          // Works on local copies and writes the fields only afterwards, and only while fbState is
          // still Waiting.
          UInt16[] transferTxBuffer = this.transferTxBuffer;

          transferResult_Status = service.AxioControl(transferTxBuffer, out transferRxBuffer);
          if (fbState == FbState.Waiting)
          {
            // The client didn't forget us : it will still use the transferBuffer
            this.transferStatus = transferResult_Status;
            this.transferRxBuffer = transferRxBuffer;
            // Set last, after both fields have been stored.
            serviceExecuted = true;
          }
        }
        catch (Exception e)
        {
          Log.Error("AX_CONTROL Exception: {0}", e);
          // The error goes to the cycle as a result does, and StateWaiting reports it.
          if (fbState == FbState.Waiting)
          {
            this.transferStatus = (UInt16)AxControlStatus.InternalError;
            serviceExecuted = true;
          }
        }
      }

      else
      {
        Log.Error("AX_CONTROL: Failed to subscribe service!");
        // Without an initialized proxy, the error goes straight to the outputs and the block stays
        // in Error.
        InternalFbError(AxControlStatus.InternalError);
        SetNextState(FbState.Error);
      }
    }
  }
}
