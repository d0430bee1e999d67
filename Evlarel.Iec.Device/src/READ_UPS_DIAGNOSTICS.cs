/*
 * Exposes a function block that reads the UPS charge level and health from a device status service
 * into two DINT outputs. It follows the same REQ-driven Idle, Waiting and Done cycle as
 * DEVICE_INFO. StateIdle announces the block to ServiceThread, ExecuteAsync performs the reads and
 * sets serviceExecuted, and StateWaiting then copies the internal values to the outputs. Every
 * failure maps to the single STATUS value NotAvailible (1), with details only in the log.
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
   public class READ_UPS_DIAGNOSTICS : AsyncServiceConsumerBase
   {
      enum FbState
      {
         Idle,
         Waiting,
         Done
      }

      /// <summary>
      /// Default (0) is STATUS after a success, and NotAvailible (1) is STATUS after any failure.
      /// </summary>
      enum FbStatus : uint
      {
         Default,
         NotAvailible
      }
   
      #endregion
      #region Input Declaration

      #endregion
      #region In/Out Declaration

      [DataType("BOOL")][Input()] 
      public bool REQ;

      #endregion
      #region Output Declaration

      [DataType("BOOL")][Output()] 
      public bool BUSY;
      [DataType("BOOL")][Output()] 
      public bool DONE;
      [DataType("BOOL")][Output()] 
      public bool ERROR;

      [DataType("DWORD")][Output()] 
      public uint STATUS;

      /// <summary>
      /// Updated only on success. After an error, both keep the last successful values until REQ
      /// falls, when ResetOutputs sets them to 0.
      /// </summary>
      [DataType("DINT")][Output()] 
      public int CHARGE_LEVEL;
      [DataType("DINT")][Output()] 
      public int HEALTH;

      #endregion
      #region Local Variable Declaration

      DeviceStatusServiceProxy statusService;

      FbState fbState = FbState.Idle;

      bool serviceExecuted;

      int chargeLevel;
      int health;

      bool error;
      uint status;
      #endregion
      #region Initialization Code

      /// <summary>
      /// Only the proxy is created here; the state starts as Idle and the internals as zero from
      /// their field defaults.
      /// </summary>
      [Initialization]
      public void __Init()
      { 
         statusService = new DeviceStatusServiceProxy();
      }
   
      #endregion   
      #region Processing Code
 
      [Execution]
      public void __Process()
      {
         Process();
      }

      public override void SubscribeServices(Evlarel.System.Rsc.Services.ServiceManager serviceManager)
      {
         if (!serviceManager.IsServiceInitialized(statusService))
            serviceManager.InitializeService(statusService);
      }

      /// <summary>
      /// ChargeLevel is fetched three times, twice only for the debug log. The (int) casts unbox,
      /// so a reply that is not a boxed int throws InvalidCastException. A null reply is logged by
      /// GetValue and then throws at the GetType call. Both cases land in the catch blocks, which
      /// zero the values and record the error.
      /// </summary>
      public override void ExecuteAsync()
      {
         if (statusService.IsInitialized()) 
         {
            try 
            {
               // check for UPS charge level
               Log.Debug("Value: {0}", GetValue("Status.Ups.ChargeLevel"));
               Log.Debug("Type: {0}", GetValue("Status.Ups.ChargeLevel").GetType());
              
               chargeLevel =  (int)(GetValue("Status.Ups.ChargeLevel"));
               Log.Debug("Value chargeLevel: {0}", chargeLevel);
               
               // check for UPS health
               health =  (int)(GetValue("Status.Ups.Health"));
               Log.Debug("Value health: {0}", health);
            }
            catch(ArgumentNullException e) 
            {
               ResetInternalValues();

               SetError("{0}", e.Message);
            }
            catch(Exception e) 
            {
               ResetInternalValues();

               SetError("{0}", e.Message);
            }
         } 
         else 
         {
            SetError("Failed to subscribe service!");
         }

         // Set on every normal return, so Waiting ends even after a failure.
         serviceExecuted = true;
      }

      /// <summary>
      /// Returns null unchanged after logging; the caller's use of the reply is what turns null
      /// into an exception.
      /// </summary>
      object GetValue(string identifier)
      {
         object res   = statusService.GetItem(identifier);

         if (res == null) 
         {
            SetError("Value '{0}' is null!", identifier);
         }

         return res;
      }
      #endregion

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
            // Cleared before the announcement so a stale flag cannot end Waiting early.
            serviceExecuted = false;

            ServiceThread.AnnounceService(this);

            BUSY = true;
         
            SetNextState(FbState.Waiting);
         }   
      }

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
      /// Every failure sets the same status code. A null reply is logged twice, once by GetValue
      /// and again by the catch block.
      /// </summary>
      void SetError(string errMsg, params object[] args)
      {
         Log.Error("DEVICE_STATUS_UPS: {0}", String.Format(errMsg, args));

         status = (uint)FbStatus.NotAvailible;
         error  = true;
      }

      void SetOutputs() 
      {
         // STATUS takes status only on error; on success it is forced to Default.
         ERROR = error;

         if (error) 
         {
            DONE  = false;
            STATUS = status;
         }
         else
         {
            DONE   = true;
            STATUS = (uint) FbStatus.Default;

            CHARGE_LEVEL = chargeLevel;
            HEALTH = health;
         }  
      }

      void ResetInternalValues()
      {
         chargeLevel = 0;
         health = 0;

         status = 0;
         error =  false;
      }

      void ResetOutputs() 
      {
         // Runs first, so CHARGE_LEVEL and HEALTH below are set to 0.
         ResetInternalValues();

         ERROR = false;
         BUSY = false;
         DONE = false;

         STATUS = 0;
         CHARGE_LEVEL = chargeLevel;
         HEALTH = health;
      }
   }

}
