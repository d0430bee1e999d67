// Stand-in for the controller firmware's device settings service: the device's settings by name,
// factory values at power-up; a setting written reads back, an unknown setting gives UnknownSetting.
using System;
using System.Collections.Generic;
using Evlarel.Device.Interface.Services;

namespace DeviceStub
{
    public class DeviceSettingsService : IDeviceSettingsService
    {
        public const AccessErrorCode UnknownSetting = (AccessErrorCode)1;
        private readonly Dictionary<string, object> settings = new Dictionary<string, object>();

        public DeviceSettingsService() { ResetToFactoryValues(); }

        /// <summary>The settings as they leave the factory (DeviceControlService's reset type 1).</summary>
        public void ResetToFactoryValues()
        {
            lock (settings)
            {
                settings["General.DeviceName"] = "controller";
                settings["Time.Zone"] = "UTC";
                settings["Interface.Ethernet.1.DhcpEnabled"] = false;
                settings["Services.WebServer.Enabled"] = true;
            }
        }

        public DeviceSettingResult ReadValue(string setting)
        {
            lock (settings)
                return settings.TryGetValue(setting ?? "", out object value) ? new DeviceSettingResult { Value = value } : new DeviceSettingResult { ErrorCode = UnknownSetting };
        }

        public DeviceSettingResult[] ReadValues(string[] settings) { return Array.ConvertAll(settings, ReadValue); }

        public AccessErrorCode WriteValue(DeviceSettingItem settingItem)
        {
            lock (settings)
            {
                if (!settings.ContainsKey(settingItem.Setting ?? "")) return UnknownSetting;
                settings[settingItem.Setting] = settingItem.Value;
                return AccessErrorCode.None;
            }
        }

        public AccessErrorCode[] WriteValues(DeviceSettingItem[] settingItems) { return Array.ConvertAll(settingItems, WriteValue); }
    }
}
