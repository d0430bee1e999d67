/*
 * Exposes a function block that reads one device information item, named by IDENTIFIER, and writes
 * it into the variable wired to RESULT. Each __Process call runs one step of a three-state
 * machine. In Idle, REQ announces the block to ServiceThread. Waiting polls the serviceExecuted
 * flag that ExecuteAsync sets after the lookup. Done holds DONE or ERROR until REQ goes false.
 * ExecuteAsync and the cycle share internalResult, error and status, and the reply is checked
 * against RESULT's runtime type before SetOutputs copies it through a raw pointer.
 */
using System;
using System.Iec61131Lib;
using System.Iec61131Lib.IecDateTime;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Common;
using Evlarel.Device.Interface.Services;
using Evlarel.System.Rsc.Services;
using Eclr;
using Eclr.Pcos;

namespace Evlarel.Iec.Device
{
   #region Type Definition

   [FunctionBlock()]
   [NotOverridable()]
   public partial class DEVICE_INFO : AsyncServiceConsumerBase
   {
      /// <summary>
      /// Each __Process call runs exactly one state handler, so outputs appear no earlier than the
      /// cycle after the one in which REQ is seen.
      /// </summary>
      enum FbState
      {
         Idle = 1,
         Waiting = 2,
         Done = 3
      }

      /// <summary>
      /// SetError copies these values into status. A status of 0 matches None, which is what STATUS
      /// reads after a success or a reset.
      /// </summary>
      enum FbErrorCode : uint
      {
         None = 0,
         ServiceNotAvailible = 1,
         InvalidDataType = 2,
         UnsupportedStringLength = 3,
         ServiceException = 4,
      }

      #endregion
      #region Input Declaration

      #endregion
      #region In/Out Declaration

      /// <summary>
      /// When REQ is true in Idle, a request starts. After Done, REQ must go false before a new
      /// request can start, so holding REQ true yields only one request.
      /// </summary>
      [DataType("BOOL")]
      [Input()]
      public bool REQ;
      /// <summary>
      /// Read when ExecuteAsync runs, not when REQ is seen.
      /// </summary>
      [DataType("STRING")]
      [Input()] 
      public IecString80 IDENTIFIER;

      #endregion
      #region Output Declaration

      /// <summary>
      /// SetOutputs sets DONE and ERROR together, so they are never both true. Both stay latched
      /// through Done until REQ falls.
      /// </summary>
      [DataType("BOOL")] [Output()] public bool DONE;
      [DataType("BOOL")] [Output()] public bool BUSY;
      [DataType("BOOL")] [Output()] public bool ERROR;
   
      /// <summary>
      /// Holds the FbErrorCode value of the last error, for example 3 when the service returned a
      /// string longer than 80 characters. It is 0 after a success.
      /// </summary>
      [DataType("DWORD")] [Output()] public uint STATUS;

      /// <summary>
      /// The runtime type handle of the variable passed here decides whether the reply is accepted,
      /// and pValue is the address the copy and reset write to.
      /// </summary>
      [DataType("ANY")] [InOut()]
      public Any RESULT;
   
      #endregion
      #region Local Variable Declaration

      /// <summary>
      /// Created in __Init and registered with the service manager by SubscribeServices. While it
      /// is not initialized, ExecuteAsync reports ServiceNotAvailible.
      /// </summary>
      DeviceInfoServiceProxy diInfoService;
      /// <summary>
      /// Handshake flag: ExecuteAsync sets it as its last step, and StateWaiting clears it and
      /// moves on.
      /// </summary>
      bool serviceExecuted;
      FbState fbState = FbState.Idle;

      /// <summary>
      /// After a failed type check, internalResult stays set, and ResetOutputs uses its type to
      /// decide how to clear RESULT.
      /// </summary>
      object internalResult;
      bool error;
      uint status;

      #endregion
      #region Initialization Code

      /// <summary>
      /// Constructs IDENTIFIER before anything reads it, starts in Idle with cleared internals and
      /// creates the proxy that SubscribeServices later registers.
      /// </summary>
      [Initialization]
      public void __Init()
      {
         IDENTIFIER.ctor();

         fbState = FbState.Idle;

         ResetInternalValues();

         diInfoService = new DeviceInfoServiceProxy();
      }
   
      #endregion   
      #region Processing Code
 
      [Execution]
      public void __Process()
      {
         Process();
      }

      void Process()
      {   
         switch (fbState)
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
         }
      }

   
      void StateIdle()
      {   
         if (REQ)
         {             
            // Cleared before AnnounceService so a flag left from an earlier request cannot end
            // Waiting before the new lookup has run.
            serviceExecuted = false;

            ServiceThread.AnnounceService(this);

            BUSY = true;
         
            SetNextState(FbState.Waiting);
         }
      }

      /// <summary>
      /// Stays here for as many cycles as the lookup takes. BUSY drops in the same cycle that DONE
      /// or ERROR is raised.
      /// </summary>
      void StateWaiting()
      {
         if (serviceExecuted)
         {
            serviceExecuted = false;

            BUSY = false;

            SetOutputs();

            SetNextState(FbState.Done);
         }
      }

      void StateDone()
      {
         // Outputs are reset only when REQ is false, so results stay readable for as long as REQ
         // is held.
         if (!REQ)
         {
            ResetOutputs();

            SetNextState(FbState.Idle);
         }
      }


      void SetNextState(FbState nextfbState)
      {
         fbState = nextfbState;
      }

      /// <summary>
      /// RESULT is written only on success. On error, RESULT keeps what it held and STATUS carries
      /// the error code.
      /// </summary>
      void SetOutputs()
      {
         ERROR = error;
         DONE = !error;

         STATUS = status;

         if (!error) 
         {
            CopyDataToAny(internalResult, ref RESULT);
         }
      }

      /// <summary>
      /// RESULT is cleared only if a reply was received, so after a null reply or an exception it
      /// is left untouched. The internals are cleared too, so the next request starts with no
      /// error.
      /// </summary>
      void ResetOutputs()
      {
         if (internalResult != null) 
         {
            ResetAnyDataType(internalResult, ref RESULT);            
         }

         ResetInternalValues();

         DONE = false;
         BUSY = false;
         ERROR = false;

         STATUS = 0;
      }

      void ResetInternalValues()
      {
         internalResult = null;
         status = 0;
         error = false;
      }


      #endregion
      #region AsyncServiceConsumerBase Implementation

      /// <summary>
      /// Registers the proxy with the manager once; a later call finds it initialized and does
      /// nothing.
      /// </summary>
      public override void SubscribeServices(Evlarel.System.Rsc.Services.ServiceManager serviceManager)
      {
         if (!serviceManager.IsServiceInitialized(diInfoService))
            serviceManager.InitializeService(diInfoService);
      }

      /// <summary>
      /// Records the outcome in internalResult, error and status. Every path that returns normally
      /// ends by setting serviceExecuted, so the block leaves Waiting even when the proxy is not
      /// initialized or the lookup throws. Both catch blocks record ServiceException (4) with the
      /// exception message.
      /// </summary>
      public override void ExecuteAsync()
      {
         if (diInfoService.IsInitialized()) 
         {
            try 
            {
               internalResult = GetValue(IDENTIFIER.ToString()); // no IecString80 here!
            }
            catch(ArgumentNullException e) 
            {
               internalResult = null;               
               SetError(FbErrorCode.ServiceException, "{0}", e.Message);
            }
            catch(Exception e) 
            {
               internalResult = null;

               SetError(FbErrorCode.ServiceException, "{0}", e.Message);
            }
         }
         else 
         {
            SetError(FbErrorCode.ServiceNotAvailible, "Failed to subscribe service!");
         }

         serviceExecuted = true;
      }

      /// <summary>
      /// A null reply is recorded as ServiceNotAvailible (1) and returned as null, which SetOutputs
      /// never copies. A non-null reply is returned even when its type check fails, because the
      /// error flag alone keeps it out of RESULT.
      /// </summary>
      object GetValue(string identifier)
      {
         object res = diInfoService.GetItem(identifier);

         if (res == null) 
         {
            SetError(FbErrorCode.ServiceNotAvailible, "DeviceInfo service '{0}' returned null!", identifier);

         }
         else 
         {
            CheckDataType(res, ref RESULT);
         }

         return res; 
      }
      
      /// <summary>
      /// Only records the failure; the outputs change at the next SetOutputs. A later error in the
      /// same request overwrites status, so STATUS shows the last code set.
      /// </summary>
      void SetError(FbErrorCode errorCode, string errMsg, params object[] args)
      {
         Log.Error("DEVICE_INFO: {0}", String.Format(errMsg, args));

         status = (uint)errorCode;
         error  = true;
      }

      /// <summary>
      /// Strings need their own check because the service returns a string while RESULT holds an
      /// IecString80, so an exact type comparison would never match.
      /// </summary>
      void CheckDataType(object value, ref Any type)
      {
         if (value is string)
         {
            CheckString80(value, ref type);
         }
         else 
         {
            CheckAnyDataType(value, ref type);
         }
      }

      /// <summary>
      /// Example: a 100-character reply gives UnsupportedStringLength (3) whatever RESULT's type
      /// is. A 20-character reply into a RESULT that is not an IecString80 gives InvalidDataType
      /// (2).
      /// </summary>
      void CheckString80(object value, ref Any type)
      {
         Type oType = value.GetType();
         Type aType = Eclr.TypeInfo.GetTypeFromHandle(type.pRuntimeTypeHandle);

         if (oType != typeof(string)) 
         {
            SetError(FbErrorCode.InvalidDataType, "Data type 'value' is not a string: {0}!", 
               oType.ToString());
         }
         else 
         {
            string sValue = (string)value;
         
            // A string of exactly 80 characters is still accepted.
            if (sValue.Length > 80)
            {
               SetError(FbErrorCode.UnsupportedStringLength, 
                  "String length of service result exceeds IecString80: {0}",
                  sValue.Length);
            }
            else if (aType != typeof(IecString80))
            {
               SetError(FbErrorCode.InvalidDataType, 
                  "Only IecString80 supported for strings: {0} != {1}!",
                  aType.ToString(), typeof(IecString80).ToString());            
            }
         }   
      }

      /// <summary>
      /// Non-string replies must match RESULT's runtime type exactly. For example, an int reply
      /// wired to a uint (DWORD) RESULT is rejected with InvalidDataType; no widening or conversion
      /// is tried.
      /// </summary>
      void CheckAnyDataType(object value, ref Any type)
      {
         Type oType = value.GetType();
         Type aType = Eclr.TypeInfo.GetTypeFromHandle(type.pRuntimeTypeHandle);

         if (oType != aType)
         {
            SetError(FbErrorCode.InvalidDataType, 
               "Data type of service result does not match FB output: {0} != {1}",
               oType.ToString(), aType.ToString());
         }
      }

      /// <summary>
      /// Called only when no error was recorded, and dispatches the same way CheckDataType did.
      /// </summary>
      void CopyDataToAny(object value, ref Any type)
      {
         if (value is string)
         {
            CopyStringToAny(value, ref type);
         }
         else 
         {
            CopyObjectToAny(value, ref type);
         }
      }

      unsafe void CopyStringToAny(object value, ref Any type)
      {
         // CheckString80 has made sure that RESULT is an IecString80 the value fits in.
         IecStringEx.Copy((string)value, ref *(IecStringEx*)type.pValue);
      }

      /// <summary>
      /// Repeats the type comparison, so a mismatched type writes nothing. Each branch unboxes the
      /// value and stores it through a pointer of the same width. A type outside the eleven listed
      /// is also left unwritten.
      /// </summary>
      unsafe void CopyObjectToAny(object value, ref Any type)
      {
         Type oType = value.GetType();
         Type aType = Eclr.TypeInfo.GetTypeFromHandle(type.pRuntimeTypeHandle);

         if (oType != aType)
            return;

         if (oType == typeof(bool))
         {
            bool val = (bool)value;
            bool* ptrOut = (bool*)type.pValue;
            *ptrOut = val;
         }
         else if (oType == typeof(sbyte))
         {
            sbyte val = (sbyte)value;
            sbyte* ptrOut = (sbyte*)type.pValue;
            *ptrOut = val;
         }
         else if (oType == typeof(short))
         {
            short val = (short)value;

            short* ptrOut = (short*)type.pValue;
            *ptrOut = val;
         }
         else if (oType == typeof(int))
         {
            int val = (int)value;
            int* ptrOut = (int*)type.pValue;
            *ptrOut = val;
         }
         else if (oType == typeof(long))
         {
            long val = (long)value;
            long* ptrOut = (long*)type.pValue;
            *ptrOut = val;
         }
         else if (oType == typeof(byte))
         {
            byte val = (byte)value;
            byte* ptrOut = (byte*)type.pValue;
            *ptrOut = val;
         }
         else if (oType == typeof(ushort))
         {
            ushort val = (ushort)value;
            ushort* ptrOut = (ushort*)type.pValue;
            *ptrOut = val;
         }
         else if (oType == typeof(uint))
         {
            // uint and ulong are stored through int and long pointers. The plain cast between
            // equal-width integers keeps the bits, so 4294967295 lands as the same 32-bit pattern
            // the DWORD reads back.
            uint val = (uint)value;
            int* ptrOut = (int*)type.pValue;
            *ptrOut = (int)val;
         }
         else if (oType == typeof(ulong))
         {
            ulong val = (ulong)value;
            long* ptrOut = (long*)type.pValue;
            *ptrOut = (long)val;
         }
         else if (oType == typeof(float))
         {
            float val = (float)value;
            float* ptrOut = (float*)type.pValue;
            *ptrOut = val;
         }
         else if (oType == typeof(double))
         {
            double val = (double)value;
            double* ptrOut = (double*)type.pValue;
            *ptrOut = val;
         }
      }

      /// <summary>
      /// Clears RESULT after a request, dispatching on the held reply's type so the value written
      /// has the same width as the one copied in.
      /// </summary>
      void ResetAnyDataType(object value, ref Any type)
      {
         if (value is string)
         {
            ResetAnyDataString(value, ref type);
         }
         else 
         {
            ResetAnyData(value, ref type);
         }
      }

      unsafe void ResetAnyDataString(object value, ref Any type)
      {
         // As for the other types, RESULT is only touched when it has the result's type.
         if (Eclr.TypeInfo.GetTypeFromHandle(type.pRuntimeTypeHandle) == typeof(IecString80))
            ((IecStringEx*)type.pValue)->Empty();
      }

      /// <summary>
      /// Writes a zero of the reply's type, derived from the int 0 in val, only when RESULT has
      /// exactly that type. Otherwise RESULT is left unchanged.
      /// </summary>
      unsafe void ResetAnyData(object value, ref Any type)
      {
         Type oType = value.GetType();
         Type aType = Eclr.TypeInfo.GetTypeFromHandle(type.pRuntimeTypeHandle);

         int val = 0;

         if (oType != aType)
            return;

         if (oType == typeof(bool))
         {
            bool ret = false;
            bool* ptrOut = (bool*)type.pValue;
            *ptrOut = ret;
         }
         else if (oType == typeof(sbyte))
         {
            sbyte ret = (sbyte)val;
            sbyte* ptrOut = (sbyte*)type.pValue;
            *ptrOut = ret;
         }
         else if (oType == typeof(short))
         {
            short ret = (short)val;

            short* ptrOut = (short*)type.pValue;
            *ptrOut = ret;
         }
         else if (oType == typeof(int))
         {
            int ret = val;
            int* ptrOut = (int*)type.pValue;
            *ptrOut = ret;
         }
         else if (oType == typeof(long))
         {
            long ret = (long)val;
            long* ptrOut = (long*)type.pValue;
            *ptrOut = ret;
         }
         else if (oType == typeof(byte))
         {
            byte ret = (byte)val;
            byte* ptrOut = (byte*)type.pValue;
            *ptrOut = ret;
         }
         else if (oType == typeof(ushort))
         {
            ushort ret = (ushort)val;
            ushort* ptrOut = (ushort*)type.pValue;
            *ptrOut = ret;
         }
         else if (oType == typeof(uint))
         {
            uint ret = (uint)val;
            int* ptrOut = (int*)type.pValue;
            *ptrOut = (int)ret;
         }
         else if (oType == typeof(ulong))
         {
            ulong ret = (ulong)val;
            long* ptrOut = (long*)type.pValue;
            *ptrOut = (long)ret;
         }
         else if (oType == typeof(float))
         {
            float ret = (float)val;
            float* ptrOut = (float*)type.pValue;
            *ptrOut = ret;
         }
         else if (oType == typeof(double))
         {
            double ret = (double)val;
            double* ptrOut = (double*)type.pValue;
            *ptrOut = ret;
         }
      }

      #endregion
   }

}
