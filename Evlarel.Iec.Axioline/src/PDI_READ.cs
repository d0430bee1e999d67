/*
 * Reads a PDI object, addressed by SLOT, SUBSLOT, INDEX and SUBINDEX, into RD_1 through the
 * acyclic communication service, as a cyclic function block. StateIdle checks STATUS and RD_1 and
 * copies the address into transferPdiParam. ExecuteAsync calls PdiRead and stores the result and
 * the data, and StateWaiting turns them into NDR, ERROR, DATA_CNT and RD_1. STATUS is a two-word
 * array holding an error code and additional information. Each instance takes an ID from the
 * shared pool in Utils in __Init and returns it in the finalizer; an instance without an ID stays
 * in Error.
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
  /// STATUS codes, also used by PDI_WRITE: InternalFbError puts PdiError in the first word and the
  /// specific reason in the second.
  /// </summary>
  public enum PdiStatus
  {
    PdiError = 0x90b,
    InvalidDataCnt = 0x09,
    InvalidTypeSD1 = 0x0a,
    BufferToSmallRD1 = 0x0b,
    InvalidTypeRD1 = 0x0c,
    Timeout = 0x0e,
    InternalError = 0x0f,

    TooManyInstances = 0x13
  }

  [FunctionBlock]
  [NotOverridable]
  public class PDI_READ : AsyncServiceConsumerBase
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

    [InOut]
    [DataType("ANY")]
    public Any RD_1;

    [Output]
    [DataType("BYTE")]
    public byte DATA_CNT;

    [Output]
    [DataType("BOOL")]
    public bool NDR;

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
    /// ID from Utils.GetPdiFbId; 0 means no ID was available, which StateInit reports as
    /// TooManyInstances.
    /// </summary>
    private Int16 pdiFbId;

    private TypeCode rd1BufferType;
    /// <summary>
    /// Declared element count of RD_1 from CheckTypes, kept unconverted; SetOutputs compares it
    /// with transferBuffer.Length.
    /// </summary>
    private int rd1BufferLength;


    // FB-state
    private FbState fbState;
    private bool serviceExecuted;

    // Service-communication
    private PdiParam transferPdiParam;
    private PdiResult transferResult;
    /// <summary>
    /// Bytes returned by PdiRead, stored by ExecuteAsync only while the block is Waiting.
    /// </summary>
    private byte[] transferBuffer;

    ~PDI_READ()
    {
      // Returns the ID to the pool; ReleasePdiFbId zeroes the field, so a second call does
      // nothing.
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
      // dcgCounter starts at 0, so on the first cycle any non-zero resource counter runs
      // InitAfterDcg; from Init that only repeats StateInit, which runs again in the switch.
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
      // A zero ID means all 32 IDs in Utils are currently held.
      if (pdiFbId > 0)
      {
        SetNextState(FbState.Idle);
      }
      else
      {
        // Writes STATUS = [PdiError, TooManyInstances] and sets ERROR; nothing in __Process leaves
        // Error for this cause.
        InternalFbError(PdiStatus.TooManyInstances);
        SetNextState(FbState.Error);
      }
    }

    private void StateIdle()
    {
      // REQ is read as a level; after a request, StateDone waits for REQ to fall before the block
      // returns to Idle.
      if (REQ)
      {
        // On failure CheckTypes has set ERROR, and has also written STATUS when STATUS itself is
        // usable.
        if (CheckTypes() == false)
        {
          SetNextState(FbState.Done);
        }
        else
        {
          // Only copies the address; there is no length to check, so this step cannot fail.
          GetInputs();
          serviceExecuted = false;

          SetNextState(FbState.Waiting);
          ServiceThread.AnnounceService(this);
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
    /// NDR and ERROR are high for only one cycle; STATUS and DATA_CNT are cleared once REQ is
    /// false.
    /// </summary>
    private void StateDone()
    {
      // Reset outputs
      NDR = false;
      ERROR = false;

      if (REQ == false)
      {
        // Client has done its reaction on the ready information
        SetStatus(0, 0);
        DATA_CNT = 0;
        SetNextState(FbState.Idle);
      }
    }

    /// <summary>
    /// Does nothing; after a DCG counter change InitAfterDcg retries StateInit, which fails again
    /// while pdiFbId is 0.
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
      // Saved because StateInit overwrites fbState; Idle, Waiting and Done are restored, while
      // Error becomes Idle only if StateInit succeeds.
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
      bool rd1Passed = false;

      // STATUS must be an IEC array of exactly two WORD elements, because SetStatus always writes
      // two words into it.
      if (
      Utils.CheckTypeOfArray(STATUS, ref statusTypeCode, ref statusLength) == true &&
      statusTypeCode == TypeCode.UInt16 &&
      statusLength == 2)
      {
        statusPassed = true;

        if (Utils.CheckTypeOfArray(RD_1, ref rd1BufferType, ref rd1BufferLength))
        {
          // RD_1 may be BYTE or WORD; SetOutputs copies the data according to this type.
          if (rd1BufferType == TypeCode.Byte || rd1BufferType == TypeCode.UInt16)
          {
            rd1Passed = true;
            result = true;
          }
        }
      }

      if (!statusPassed)
      {
        // With an unusable STATUS only ERROR is set, and STATUS is not written.
        ERROR = true;
      }
      else if (!rd1Passed)
      {
        InternalFbError(PdiStatus.InvalidTypeRD1);
      }

      return result;
    }

    private void InternalFbError(PdiStatus status)
    {
      PdiResult fbResult = new PdiResult();
      // Every internal error reports PdiError as the error code and the reason as additional
      // information, e.g. STATUS = [PdiError, InvalidTypeRD1].
      fbResult.ErrorCode = (UInt16)PdiStatus.PdiError;
      fbResult.AddInfo = (UInt16)status;
      SetOutputs(fbResult);
    }

    private void GetInputs()
    {
      transferPdiParam.Slot = SLOT;
      transferPdiParam.Subslot = SUBSLOT;
      transferPdiParam.Index = INDEX;
      transferPdiParam.Subindex = SUBINDEX;
    }

    /// <summary>
    /// A non-zero error code from the service or from InternalFbError goes to STATUS unchanged;
    /// RD_1 and DATA_CNT are written only on success.
    /// </summary>
    private void SetOutputs(PdiResult result)
    {
      if (result.ErrorCode != 0)
      {
        NDR = false;
        ERROR = true;

        SetStatus(result.ErrorCode, result.AddInfo);
      }
      else
      {
        // Example: 10 received bytes against an RD_1 declared with 8 elements give ERROR with
        // BufferToSmallRD1 and leave RD_1 untouched.
        if (transferBuffer.Length > rd1BufferLength)
        {
          NDR = false;
          ERROR = true;

          SetStatus((UInt16)PdiStatus.PdiError, (UInt16)PdiStatus.BufferToSmallRD1);
        }
        else
        {
          NDR = true;
          ERROR = false;

          DATA_CNT = (byte)transferBuffer.Length;

          // For a WORD RD_1 the bytes are packed two per word, with the first byte in the high
          // half.
          Utils.CopyByteArrayToAny(RD_1, transferBuffer, rd1BufferType);
        }
      }
    }

    private void SetStatus(UInt16 errorCode, UInt16 addInfo)
    {
      // Always writes two words through the WORD path, matching the layout that CheckTypes
      // requires.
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
          // The one-byte array is replaced by PdiRead's out argument.
          byte[] transferBuffer = new byte[1];

          transferResult_result = service.PdiRead(transferPdiParam, out transferBuffer);
          // A result that arrives after the block has left Waiting is dropped.
          if (fbState == FbState.Waiting)
          {
            // The client didn't forget us : it will still use the transferBuffer
            this.transferResult = transferResult_result;
            this.transferBuffer = transferBuffer;
            serviceExecuted = true;
          }

        }
        catch (Exception e)
        {
          Log.Error("PDI Read Exception: {0}", e);
          // Here the error is written to the outputs directly, and the state moves to Done without
          // passing through StateWaiting.
          InternalFbError(PdiStatus.InternalError);
          SetNextState(FbState.Done);
        }

      }
      else
      {
        Log.Error("PDI_READ: Failed to subscribe service!");
        // Without an initialized proxy the block stays in Error with STATUS = [PdiError,
        // InternalError].
        InternalFbError(PdiStatus.InternalError);
        SetNextState(FbState.Error);
      }
    }
  }
}
