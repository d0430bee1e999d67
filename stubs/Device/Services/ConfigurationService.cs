// Stand-in for the controller firmware's Profinet system configuration service: the controller's
// Profinet parameters by name (its station name is the controller name) and the names of the
// configured devices; a parameter written reads back, an unknown name gives UnknownName.
using System.Collections.Generic;
using Evlarel.Io.ProfinetStack.System.Services;

namespace DeviceStub
{
    public class ConfigurationService : IConfigurationService
    {
        public const ConfigurationErrorCode UnknownName = (ConfigurationErrorCode)1;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>
        {
            ["StationName"] = "plc-1", ["SendClock"] = 32u, ["DeviceCount"] = (uint)ProfinetStations.Names.Length,
        };

        public ConfigurationErrorCode Read(string name, out object value)
        {
            lock (values) return values.TryGetValue(name ?? "", out value) ? ConfigurationErrorCode.None : UnknownName;
        }

        public ConfigurationErrorCode Write(string name, object value)
        {
            lock (values)
            {
                if (!values.ContainsKey(name ?? "")) return UnknownName;
                values[name] = value;
                return ConfigurationErrorCode.None;
            }
        }

        public string GetControllerName() { lock (values) return (string)values["StationName"]; }

        public string[] GetDeviceNames() { return (string[])ProfinetStations.Names.Clone(); }
    }
}
