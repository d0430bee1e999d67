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
    /// GET_LANG_WSTRING retrieves the language dependent phrase for the HMI or library id.
    /// 
    /// The language key is set by the input LANG_CODE.
    /// The string key is set by the input STRING_NAME.
    /// Both inputs must be ANY_STRING; otherwise STATUS reports the invalid input.
    /// To avoid delays at runtime the resources of the language should be cached
    /// before the localized strings are requested.
    /// </summary>
    [FunctionBlock]
    [NotOverridable]
    public partial class GET_LANG_WSTRING : ServiceFunctionBlockBase
    {
        /// <summary>
        /// Language code of the phrase to look up.
        /// </summary>
        [Input]
        [DataType("ANY_STRING")]
        public Any LANG_CODE;
        /// <summary>
        /// String HMI or libr.HMI key to lookup.
        /// </summary>
        [Input]
        [DataType("ANY_STRING")]
        public Any STRING_NAME;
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
        [DataType("WSTRING")]
        public WSTRING1024 LOCALIZED_STRING;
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
            Init();
			// The inputs are Any references supplied by the caller, so only the output buffer is
			// prepared here.
			LOCALIZED_STRING.Init();
			STATUS = 0;
			serviceResultValue = 0;
			service = new StringLocalizationServiceProxy();
        }
        
        /// <summary>
        /// Helper method to check Any types.
        /// </summary>
        /// <param name="s">Any type</param>
        /// <returns>True, if Any is an IecWstring or IecString type.</returns>
        private static bool IsAnyString(Any s)
        {
            // Both narrow and wide IEC strings are accepted; any other runtime type is rejected
            // before a copy is attempted.
            return (Eclr.Pcos.TypeInfo.IsIecWString(s.pRuntimeTypeHandle) || Eclr.Pcos.TypeInfo.IsIecString(s.pRuntimeTypeHandle));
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
			if (serviceResultValue >= 0 && serviceResultValue < 10)
			{
				return 0;
			}
			return serviceResultValue;
        }

        /// <inheritdoc/>        
        public override void SubscribeServices(ServiceManager serviceManager)
        {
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
					// LANG_CODE is checked first, so when both inputs are invalid STATUS reports
					// only code 20.
					if(!IsAnyString(LANG_CODE))
					{
						STATUS = (ushort)LangFBErrorCode.LangCodeInvalidType;
					}
					else if(!IsAnyString(STRING_NAME))
					{
						STATUS = (ushort)LangFBErrorCode.StringIdInvalidType;
					}
					else
					{
						// The error branches never call the service and leave LOCALIZED_STRING
						// unchanged from the previous run.
						string langCode = string.Empty;
						string stringName = string.Empty;
						string localizedString = string.Empty;
						
						// The copy relies on the type check above, because it reads the Any as a
						// string.
						CopyStringFromAny(LANG_CODE, ref langCode);
						CopyStringFromAny(STRING_NAME, ref stringName);
						
						Evlarel.Services.Ehmi.Services.ErrorCode ret = service.GetStringResource(langCode, stringName, out localizedString);
						// The result is copied into a wide buffer with a capacity of 1024
						// characters.
						IecWString.Copy(localizedString, out LOCALIZED_STRING.s);
						
						STATUS = (ushort)ret;
					}
					
					// Unlike GET_LANG_STRING, this also takes the type errors 20 and 21, which
					// GetServiceResult therefore reports as failures.
					serviceResultValue = STATUS;
					
                    SetOutputs();
                }
                catch (global::System.Exception e)
                {
                    Eclr.Log.Error(@"IStringLocalizationService.GetStringResource(langId, stringId) throws exception: {0}", e);                    
					// On an exception STATUS keeps its previous value, and -1 makes
					// GetServiceResult report a failure.
					SetNextState(State.ASYNC_EXECUTION_FAILED);
                    serviceResultValue = -1;
                }
            }
            else
            {
                Eclr.Log.Error(@"LANG_STRING: Failed to subscribe service IStringLocalizationService!");
                // No lookup is attempted until the proxy is initialized; the block asks for a cold
                // restart instead.
                SetNextState(State.COLD_RESTARTING);
            }

            // This runs on every path, so the base class always sees the request as finished.
            SetServiceExecuted(true);
        }
    }
}
