using System;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;
using System.Iec61131Lib;
using Eclr;
using Eclr.Pcos;
using Evlarel.System.Commons.Services.Security;
using Evlarel.System.Rsc.Services;

namespace Evlarel.Iec.Security
{
	[FunctionBlockAttribute]
	[NotOverridableAttribute]
	public class SEC_VERIFY_DEVICE_IDENTITY : AsyncServiceConsumerBase
	{
		#region Variables

		[InputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool EXECUTE;

		[InputAttribute]
		[DataTypeAttribute("SEC_PEM_CERTIFICATES")]
		public SEC_PEM_CERTIFICATES TRUSTED_CERTS;

		[InputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 IDENTITY_NAME;

		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool DONE;

		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool BUSY;

		[OutputAttribute]
		[DataTypeAttribute("SEC_SUBJECT_STRING")]
		public SEC_SUBJECT_STRING SUBJECT;
			
		[OutputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 SUBJECT_CN;

		[OutputAttribute]
		[DataTypeAttribute("STRING")]
		public IecString80 SUBJECT_SN;

		[OutputAttribute]
		[DataTypeAttribute("BOOL")]
		public bool ERROR;

		[OutputAttribute]
		[DataTypeAttribute("SEC_IDENTITY_VALIDATION_ERROR")]
		public SEC_IDENTITY_VALIDATION_ERROR ERROR_ID;

		/// <summary>
		/// Internally used state of the FB.
		/// </summary>
		private FBState fbState;
		
		/// <summary>
		/// Set after first invocation of inner cyclic function in execution state.
		/// </summary>
		private bool firstInvocation;
				
		/// <summary>
		/// Set when FB needs to be reset via falling edge by when not executed in worker thread.
		/// </summary>
		private bool resetRequest;

		#endregion

	    #region Service stuff

	    private DeviceIdentityValidatorServiceProxy service;
	    private IdentityValidationResult validationResult;
	    private bool executeValidationInWorkerThread;

	    //Copies of the IEC parameters as only the primitive datatypes arre propperly syncronized between ARPs and up to now the string parameters are received asynchronously possibly after the validation is already done
	    private string pemCertificates;
	    private string identityName;

	    #endregion

		#region Won't appear in generated code

		[ConstructionAttribute]
		public SEC_VERIFY_DEVICE_IDENTITY()
		{
		}

		#endregion

		#region Dispatch context methods

		/// <summary>
		/// Initialization dispatch method.
		/// </summary>
		[InitializationAttribute]
		public void __Init()
		{
		    TRUSTED_CERTS.Init();
            IDENTITY_NAME.ctor();
            SUBJECT.Init();
		    SUBJECT_CN.ctor(); SUBJECT_SN.ctor();

		    firstInvocation = true;
		    service = new DeviceIdentityValidatorServiceProxy();
		}

		/// <summary>
		/// Execution dispatch method.
		/// </summary>
		[ExecutionAttribute]
		public void __Process()
		{
			bool doAnotherLoop = false;

			do
			{
				switch (fbState)
				{
					case FBState.Dormant:
						doAnotherLoop = HandleDormantState();
						break;

					case FBState.Executing:
						doAnotherLoop = HandleExecutingState();
						break;

					case FBState.Done:
						doAnotherLoop = HandleDoneState();
						break;

                    case FBState.Error:
                        doAnotherLoop = HandleErrorState();
                        break;

					case FBState.Resetting:
						doAnotherLoop = HandleResettingState();
						break;
				}
			} while (doAnotherLoop);
		}

		#endregion

		#region State handler methods

		/// <summary>
		/// Waits for 'execute' to become active.
		/// </summary>
		private bool HandleDormantState()
		{
			bool doAnotherLoop = false;

			if (EXECUTE) {
				BUSY = true;
				fbState = FBState.Executing;
				doAnotherLoop = true;
			}

			return doAnotherLoop;
		}

		/// <summary>
		/// Executes user defined functionality. Finish state if appropriate.
		/// </summary>
		private bool HandleExecutingState()
		{
			bool doAnotherLoop = false;
			
			// ERROR_ID is written on every pass; it stays None while the worker thread is still
			// validating.
			bool modeDone = CyclicAction(out ERROR_ID);

            // An error takes priority over completion, since CyclicAction also reports done
            // whenever errorId is nonzero.
            if (ERROR_ID != SEC_IDENTITY_VALIDATION_ERROR.None) {
                fbState = FBState.Error;
                doAnotherLoop = true;
            } else if (modeDone) {
                fbState = FBState.Done;
                doAnotherLoop = true;
            }

            return doAnotherLoop;
		}
		

		/// <summary>
		/// Waits for EXECUTE to become negated then resets 'done'.
		/// </summary>
		private bool HandleDoneState()
		{
			bool doAnotherLoop;

			// As in the other block, DONE is held TRUE for at least one cycle before reset.
			if (DONE && (resetRequest || !EXECUTE)) {
				fbState = FBState.Resetting;
				doAnotherLoop = true;
			} else {
				BUSY = false;
				DONE = true;
				resetRequest = !EXECUTE;
				doAnotherLoop = false;
			}

			return doAnotherLoop;
		}

        /// <summary>
        /// Waits for EXECUTE to become negated then resets ERROR.
        /// </summary>
        private bool HandleErrorState()
        {
            bool doAnotherLoop;

            // ERROR is raised on the first pass and cleared only through Resetting, so it is
            // visible for at least one cycle.
            if (ERROR && (resetRequest || !EXECUTE)) {
                fbState = FBState.Resetting;
                doAnotherLoop = true;
            } else {
                BUSY = false;
                ERROR = true;
                resetRequest = !EXECUTE;
                doAnotherLoop = false;
            }

            return doAnotherLoop;
        }

		/// <summary>
		/// Clears the outputs and returns to the dormant state.
		/// </summary>
		private bool HandleResettingState()
		{
            bool doAnotherLoop = false;

            // Outputs and state change only after ResetAction reports success; it currently always
            // returns true.
            if (ResetAction()) {
                DONE = false;
                ERROR = false;
                ERROR_ID = SEC_IDENTITY_VALIDATION_ERROR.None;
                fbState = FBState.Dormant;
                firstInvocation = true;
                doAnotherLoop = resetRequest;
                resetRequest = false;
            }

			return doAnotherLoop;
		}

		#endregion

		#region Overridable methods

		/// <summary>
		/// This method must be implemented by the user. It provides the cyclic instructions within the EXECUTING state.
		/// The return value determines whether to continue in the done state after this method has positively finished.
		/// </summary>
		private bool CyclicAction(out SEC_IDENTITY_VALIDATION_ERROR errorId)
		{
			bool modeDone = false;
            errorId = SEC_IDENTITY_VALIDATION_ERROR.None;

		    //Do something on first invocation
		    if (firstInvocation)
		    {
                // Inputs are copied into managed strings before the worker is announced, so the
                // worker reads a stable snapshot.
                pemCertificates = TRUSTED_CERTS.ToString();
                identityName = IDENTITY_NAME.ToString();

                //Make ARPs service platform preload it's caches with the proxied service, needed because otherwise static context initialisations may quite surprisingly time-outing.
                executeValidationInWorkerThread = true;
		        ServiceThread.AnnounceService(this);

                firstInvocation = false;
            }

            // The flag is cleared by ExecuteAsync only after validationResult is fully written, so
            // the result is read only once complete.
            if (!executeValidationInWorkerThread)
		    {
		        errorId = (SEC_IDENTITY_VALIDATION_ERROR)validationResult.Error;
                modeDone = true;

                // Subject strings are copied only on success; on error they stay as cleared by the
                // last reset.
                if (validationResult.Error == IdentityValidationError.None)
                {
                    IecStringEx.Copy(validationResult.Subject, ref SUBJECT.s);
                    IecStringEx.Copy(validationResult.SubjectCommonName, ref SUBJECT_CN.s);
                    IecStringEx.Copy(validationResult.SubjectSerialNumber, ref SUBJECT_SN.s);
                }
		    }
            
            // Following Statement will only be in statement-list: Insert the 'ld' operator !
		    modeDone = (modeDone | (errorId != SEC_IDENTITY_VALIDATION_ERROR.None));

			return modeDone;
		}


		/// <summary>
		/// This method must be implemented by the user. It provides the instructions to acknowledge the error.
		/// The return value determines whether the fb may proceed to the done state after this method has
		/// positively finished.
		/// </summary>
		public bool ResetAction()
		{
			bool resetDone = true;			
            // Clears the outputs so a failed run does not show the subject of an earlier
            // successful run.
            SUBJECT.s.Empty();
            SUBJECT_CN.Empty();
            SUBJECT_SN.Empty();
			return resetDone;
		}

        public override void SubscribeServices(ServiceManager serviceManager)
        {
            try
            {
                // Initializes the proxy only once even if SubscribeServices runs repeatedly.
                if (!serviceManager.IsServiceInitialized(service))
				{
					serviceManager.InitializeService(service);
				}
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("SEC_VERIFY_DEVICE_IDENTITY: Exception during GetServcie: {0}.", ex));
            }
            // A missing service is only logged here; ExecuteAsync then reports it as
            // InternalError.
            if (!service.IsInitialized())
            {
                Log.Error("SEC_VERIFY_DEVICE_IDENTITY required service not found.");
            }
        }

        public override void ExecuteAsync()
        {
            // Does work only for an announced request; other calls leave validationResult
            // untouched.
            if (executeValidationInWorkerThread)
            {
                if (!service.IsInitialized())
                {
                    Log.Error("SEC_VERIFY_DEVICE_IDENTITY required service not loaded.");
                    validationResult.Error = IdentityValidationError.InternalError;
                }
                else if (string.IsNullOrEmpty(pemCertificates))
                {
                    // Empty inputs are rejected before the service call, with separate codes for
                    // certificates and identity name.
                    validationResult.Error = IdentityValidationError.ArgumentExceptionTrustedCerts;
                }
                else if (string.IsNullOrEmpty(identityName))
                {
                    validationResult.Error = IdentityValidationError.ArgumentExceptionUnknownIdentity;
                }
                else
                {
                    try
                    {
                        // Replaces the whole result, including Subject fields; the early error
                        // branches set only Error and keep older fields.
                        validationResult = service.Validate(pemCertificates, identityName);
                        Log.Info(string.Format("SEC_VERIFY_DEVICE_IDENTITY executed ({0})", validationResult.Error));
                    }
                    catch (Exception ex)
                    {
                        Log.Error(string.Format("SEC_VERIFY_DEVICE_IDENTITY Exception during service call: {0}", ex));
                        validationResult.Error = IdentityValidationError.InternalError;
                    }
                }

                // Must stay last: the block reads validationResult as soon as this flag is false.
                executeValidationInWorkerThread = false;
            }
        }
		#endregion

		private enum FBState : int
		{
			Dormant = 0,
			Executing = 1,
			Done = 2,
			Error = 3,
			Resetting = 4,
		}
	}
}
