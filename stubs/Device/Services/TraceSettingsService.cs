// Stand-in for the controller firmware's OPC UA server trace settings: the server's trace level
// (0 none to 5 all; 1 errors at power-up), which SetServerTraceLevel changes; another level is refused.
using Evlarel.Services.OpcUAServer.Services;

namespace DeviceStub
{
    public class TraceSettingsService : ITraceSettingsService
    {
        public const TraceLevel All = (TraceLevel)5;
        public TraceLevel Level = (TraceLevel)1;

        public TraceLevel GetServerTraceLevel() { return Level; }

        public bool SetServerTraceLevel(TraceLevel level)
        {
            if (level > All) return false;
            Level = level;
            return true;
        }
    }
}
