/*
 * Writes DATA_CNT bytes from SD_1 to a PDI object, addressed by SLOT, SUBSLOT, INDEX and SUBINDEX,
 * through the acyclic communication service. StateIdle validates STATUS and SD_1, checks DATA_CNT,
 * and copies the address and the bytes into transferPdiParam and transferBuffer. ExecuteAsync
 * sends them with PdiWrite and stores only the PdiResult, and StateWaiting then sets DONE, or
 * ERROR and STATUS. Like PDI_READ, it draws an ID from the shared pool in Utils and reports
 * PdiStatus codes in a two-word STATUS array.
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
  [FunctionBlock]
  [NotOverridable]
  public class PDI_WRITE : AsyncServiceConsumerBase
  {
    [Input]
    [DataType("BOOL")]
    public bool REQ;

    [Input]
    [DataType("WORD")]
    public UInt16 SLOT;

    [Input]
    [DataType("BYTE")]
    public byte SUBSLOT;

    [Input]
    [DataType("WORD")]
    public UInt16 INDEX;

    [Input]
    [DataType("BYTE")]
    public byte SUBINDEX;

    [Input]
    [DataType("BYTE")]
    public byte DATA_CNT;

    [InOut]
    [DataType("ANY")]
    public Any SD_1;

    [Output]
    [DataType("BOOL")]
    public bool DONE;

    [Output]
    [DataType("BOOL")]
    public bool ERROR;

    [InOut]
    [DataType("ANY")]
    public Any STATUS;

    // Private variables

    private int dcgCounter;
    private AcyclicCommunicationServiceProxy service;
    /// <summary>
    /// ID from Utils.GetPdiFbId; 0 means the pool was full, and StateInit then reports
    /// TooManyInstances.
    /// </summary>
    private Int16 pdiFbId;

    private TypeCode sd1BufferType;
    /// <summary>
    /// Declared element count of SD_1 from CheckTypes; GetInputs compares DATA_CNT with it
    /// directly.
    /// </summary>
    private int sd1BufferLength;


    // FB-state
    private FbState fbState;
    private bool serviceExecuted;

    // Service-communication
    private PdiParam transferPdiParam;
    private PdiResult transferResult;
    /// <summary>
    /// Bytes to send, built by GetInputs and passed to PdiWrite; nothing is read back into it.
    /// </summary>
    private byte[] transferBuffer;

    ~PDI_WRITE()
    {
      // Returns the ID to the pool; the field is zeroed, so a second release does nothing.
      Utils.ReleasePdiFbId(ref pdiFbId);
    }

    [Initialization]
    public void __Init()
    {
      pdiFbId = Utils.GetPdiFbId();

      serviceExecuted = false;
      fbState = FbState.Init;

      service = new AcyclicCommunicationServiceProxy();
    }

    [Execution]
    public void __Process()
    {
      // dcgCounter is not set in __Init, so a non-zero resource counter triggers InitAfterDcg on
      // the first cycle, which from Init only repeats StateInit.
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
      if (pdiFbId > 0)
      {
        SetNextState(FbState.Idle);
      }
      else
      {
        // Writes STATUS = [PdiError, TooManyInstances] and sets ERROR; the block then stays in
        // Error.
        InternalFbError(PdiStatus.TooManyInstances);
        SetNextState(FbState.Error);
      }
    }

    private void StateIdle()
    {
      // REQ is read as a level; StateDone needs REQ to fall before the next write can start.
      if (REQ)
      {
        if (CheckTypes() == false)
        {
          SetNextState(FbState.Done);
        }
        else
        {
          // DATA_CNT must be between 1 and SD_1's declared length; with 8 elements, a DATA_CNT of
          // 0 or 9 fails with InvalidDataCnt.
          if (GetInputs() == false)
          {
            InternalFbError(PdiStatus.InvalidDataCnt);
            SetNextState(FbState.Done);
          }
          else
          {
            // Cleared before announcing, so StateWaiting reacts only to this request's completion.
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
        SetOutputs(transferResult);
        serviceExecuted = false;
        SetNextState(FbState.Done);
      }
    }

    /// <summary>
    /// DONE and ERROR are high for only one cycle; STATUS is reset to 0, 0 once REQ is false.
    /// </summary>
    private void StateDone()
    {
      // Reset outputs
      DONE = false;
      ERROR = false;

      if (REQ == false)
      {
        // Client has done its reaction on the ready information
        SetStatus(0, 0);
        SetNextState(FbState.Idle);
      }
    }

    /// <summary>
    /// Does nothing; only a DCG counter change retries StateInit, which fails again while pdiFbId
    /// is 0.
    /// </summary>
    private void StateError()
    {

    }

    // Help methods

    private bool CheckForDcg()
    {
      bool newDcg = false;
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
      // Saved because StateInit overwrites fbState; Error becomes Idle when StateInit succeeds,
      // and other states are restored.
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

      TypeCode statusTypeCode = 0;
      int statusLength = 0;

      bool statusPassed = false;
      bool sd1Passed = false;

      // STATUS must be a two-element WORD array, because SetStatus always writes two words.
      if (
      Utils.CheckTypeOfArray(STATUS, ref statusTypeCode, ref statusLength) == true &&
      statusTypeCode == TypeCode.UInt16 &&
      statusLength == 2)
      {
        statusPassed = true;

        if (Utils.CheckTypeOfArray(SD_1, ref sd1BufferType, ref sd1BufferLength))
        {
          if (sd1BufferType == TypeCode.Byte || sd1BufferType == TypeCode.UInt16)
          {
            sd1Passed = true;
            result = true;
          }
        }
      }

      if (!statusPassed)
      {
        // Only ERROR is set, because STATUS cannot be written.
        ERROR = true;
      }
      else if (!sd1Passed)
      {
        // Reported as STATUS = [PdiError, InvalidTypeSD1].
        InternalFbError(PdiStatus.InvalidTypeSD1);
      }

      return result;
    }

    private void InternalFbError(PdiStatus status)
    {
      PdiResult fbResult = new PdiResult();
      fbResult.ErrorCode = (UInt16)PdiStatus.PdiError;
      // The reason goes to the second STATUS word, under PdiError in the first.
      fbResult.AddInfo = (UInt16)status;
      SetOutputs(fbResult);
    }

    private bool GetInputs()
    {
      bool result = true;
      // DATA_CNT counts bytes to send for both buffer types, and the bound is SD_1's element
      // count.
      if (DATA_CNT <= sd1BufferLength && DATA_CNT > 0)
      {
        // Process input parameters
        transferPdiParam.Slot = SLOT;
        transferPdiParam.Subslot = SUBSLOT;
        transferPdiParam.Index = INDEX;
        transferPdiParam.Subindex = SUBINDEX;


        // A BYTE SD_1 is copied as is; for a WORD SD_1 the byte order follows CopyAnyToByteArray.
        Utils.CopyAnyToByteArray(SD_1, out transferBuffer, DATA_CNT, sd1BufferType);

        result = true;
      }
      else
      {
        result = false;
      }
      return result;
    }

    private void SetOutputs(PdiResult result)
    {
      if (result.ErrorCode != 0)
      {
        ERROR = true;
        DONE = false;

        SetStatus(result.ErrorCode, result.AddInfo);
      }
      else
      {
        // A successful write does not touch STATUS; StateDone clears it to 0, 0 when REQ falls.
        ERROR = false;
        DONE = true;
      }
    }

    private void SetStatus(UInt16 errorCode, UInt16 addInfo)
    {
      UInt16[] fbResult = new UInt16[] { errorCode, addInfo };
      Utils.CopyWordArrayToAny(STATUS, fbResult, TypeCode.UInt16);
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
          PdiResult transferResult_result = new PdiResult();
          // Sends the buffer built in GetInputs; only the PdiResult comes back.
          byte[] transferBuffer = this.transferBuffer;

          transferResult_result = service.PdiWrite(transferPdiParam, transferBuffer);
          // A result that arrives after the block has left Waiting is dropped.
          if (fbState == FbState.Waiting)
          {
            // The client didn't forget us : it will still use the transferBuffer
            this.transferResult = transferResult_result;
            serviceExecuted = true;
          }

        }
        catch (Exception e)
        {
          Log.Error("PDI_WRITE: Exception: {0}", e);
          // The error goes straight to the outputs, and the state moves to Done without passing
          // through StateWaiting.
          InternalFbError(PdiStatus.InternalError);
          SetNextState(FbState.Done);
        }

      }
      else
      {
        Log.Error("PDI_WRITE: Failed to subscribe service!");
        // Without an initialized proxy the block stays in Error with STATUS = [PdiError,
        // InternalError].
        InternalFbError(PdiStatus.InternalError);
        SetNextState(FbState.Error);
      }
    }
  }
}
