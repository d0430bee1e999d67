using Iec61131.Engineering.Prototypes;
using Evlarel.System.Rsc.DriverInterface;
using System.Iec61131Lib;
using Evlarel.Services.Ehmi.Services;
using Evlarel.System.Rsc.Services;
using Evlarel.System.Rsc.Services.ErrorHandling;
using options = Iec61131.Engineering.Profile.ApplicationProfile.Options.Global;

namespace Evlarel.Iec.Ehmi
{
    /// <summary>
    /// GET_LANG_STRING retrieves the language dependent phrase for the HMI or library id.
    /// 
    /// The language key is set by the input LANG_CODE.
    /// The string key is set by the input STRING_NAME.
    /// To avoid delays at runtime the resources of the language should be cached
    /// before the localized strings are requested.
    /// </summary>
    [FunctionBlock]
    [NotOverridable]
    public class GET_LANG_STRING : ServiceFunctionBlockBase
    {
        /// <summary>
        /// Language code of the phrase to look up.
        /// </summary>
        [Input]
        [DataType("STRING")]
        public STRING512 LANG_CODE;
        /// <summary>
        /// String HMI or libr.HMI key to lookup.
        /// </summary>
        [Input]
        [DataType("STRING")]
        public STRING512 STRING_NAME;
        /// <summary>
        /// Error code during service execution.
        /// </summary>
        [Output]
        [DataType("WORD")]
        public ushort STATUS;
        /// <summary>
        /// Found localized output STRING.
        /// </summary>
        [Output]
        [DataType("STRING")]
        public STRING1024 LOCALIZED_STRING;
        /// <summary>
        /// Refernece to the IStringLocalizationService
        /// </summary>
        private StringLocalizationServiceProxy service;
        /// <summary>
        /// Variable for error code translation, for internal usage only.
        /// </summary>
        private int serviceResultValue;


        /// <summary>
        /// This method is invoked by the runtime to initialize this function; and can be used to initialize non-static variables etc.
        /// </summary>
        [Initialization]
        public void __Init() 
        {
            // Base initialization runs first; the fixed-size buffers then get their capacities
            // before any service call can copy into them.
            Init();
			LANG_CODE.Init();
			STRING_NAME.Init();
			LOCALIZED_STRING.Init();
			STATUS = 0;
			serviceResultValue = 0;
			// The proxy is created here but only becomes usable after SubscribeServices has
			// initialized it through the service manager.
			service = new StringLocalizationServiceProxy();
        }
        
        /// <summary>
        /// This method is invoked by the runtime every time the code is to be executed.
        /// </summary>
        [Execution]
        public void __Process() 
        {
			Process();
        }
                
        /// <inheritdoc/>        
        public override int GetServiceResult()
        {
			// Service codes 0 to 9 count as success for the base class; any other value, including
			// -1 after an exception, is reported as a failure.
			if (serviceResultValue >= 0 && serviceResultValue < 10)
			{
				return 0;
			}
			return serviceResultValue;
        }

        /// <inheritdoc/>        
        public override void SubscribeServices(ServiceManager serviceManager)
        {
            // Initializing only once keeps repeated subscriptions from registering the same proxy
            // again.
            if (!serviceManager.IsServiceInitialized(service))
            {
                serviceManager.InitializeService(service);
            }
        }

        /// <inheritdoc/>        
        public override void ExecuteAsync()
        {
            if (service.IsInitialized())
            {
                try
                {					
					string langCode = string.Empty;
					string stringName = string.Empty;
					string localizedString = string.Empty;
					
					// Inputs are copied into managed strings before the call, so the service never
					// works on the live input buffers.
					IecStringEx.Copy(ref LANG_CODE.s, out langCode);
					IecStringEx.Copy(ref STRING_NAME.s, out stringName);
					
					Evlarel.Services.Ehmi.Services.ErrorCode ret = service.GetStringResource(langCode, stringName, out localizedString);
					// The result is copied into a buffer of 1024 characters, so the buffer's
					// capacity bounds what the output can hold.
					IecStringEx.Copy(localizedString, ref LOCALIZED_STRING.s);
					
					// STATUS carries the raw service code, while serviceResultValue feeds
					// GetServiceResult, which turns codes 0 to 9 into success.
					STATUS = (ushort)ret;
					
					serviceResultValue = (int) ret;
					
                    SetOutputs();
                }
                catch (global::System.Exception e)
                {
                    Eclr.Log.Error(@"IStringLocalizationService.GetStringResource(langId, stringId) throws exception: {0}", e);                    
					// On an exception STATUS and LOCALIZED_STRING keep their values from the
					// previous run, and -1 marks the result as failed.
					SetNextState(State.ASYNC_EXECUTION_FAILED);
                    serviceResultValue = -1;
                }
            }
            else
            {
                Eclr.Log.Error(@"LANG_STRING: Failed to subscribe service IStringLocalizationService!");
                // Without an initialized proxy no lookup is attempted and the block asks for a
                // cold restart instead.
                SetNextState(State.COLD_RESTARTING);
            }

            // This runs on every path, including failures, so the base class always sees the
            // request as finished.
            SetServiceExecuted(true);
        }
    }
}
