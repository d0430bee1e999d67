// Stand-in for the controller firmware's device control service: counts restarts, resets the
// device settings to their factory values (reset type 1) and keeps the firmware update started
// (update type 1); another type gives UnknownType.
using Evlarel.Device.Interface.Services;

namespace DeviceStub
{
    public class DeviceControlService : IDeviceControlService
    {
        public const AccessErrorCode UnknownType = (AccessErrorCode)2;
        public int Restarts;
        /// <summary>The type of the firmware update started, 0 while none is.</summary>
        public ushort FirmwareUpdate;

        public void RestartDevice() { Restarts++; }

        public AccessErrorCode ResetToFactoryDefaults(ushort resetType)
        {
            if (resetType != 1) return UnknownType;
            Device.Service<DeviceSettingsService>().ResetToFactoryValues();
            return AccessErrorCode.None;
        }

        public AccessErrorCode StartFirmwareUpdate(ushort updateType)
        {
            if (updateType != 1) return UnknownType;
            FirmwareUpdate = updateType;
            return AccessErrorCode.None;
        }
    }
}
