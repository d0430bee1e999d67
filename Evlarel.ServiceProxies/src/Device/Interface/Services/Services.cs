/*
 * Declares device control, info, settings and status services. Info and status read untyped items
 * by string identifier, singly or as a batch; each setting read returns a DeviceSettingResult with
 * its own AccessErrorCode, and WriteValues returns an array of codes for the items.
 */
namespace Evlarel.Device.Interface.Services
{
	public interface IDeviceControlService
	{
		void RestartDevice();
		AccessErrorCode ResetToFactoryDefaults(ushort resetType);
		AccessErrorCode StartFirmwareUpdate(ushort updateType);
	}

	public interface IDeviceInfoService
	{
		object GetItem(string identifier);
		object[] GetItems(string[] identifiers);
	}

	public interface IDeviceSettingsService
	{
		DeviceSettingResult ReadValue(string setting);
		DeviceSettingResult[] ReadValues(string[] settings);
		AccessErrorCode WriteValue(DeviceSettingItem settingItem);
		AccessErrorCode[] WriteValues(DeviceSettingItem[] settingItems);
	}

	public interface IDeviceStatusService
	{
		object GetItem(string identifier);
		object[] GetItems(string[] identifiers);
	}

	public enum AccessErrorCode { None }

	public struct DeviceSettingResult
	{
		public AccessErrorCode ErrorCode;
		public object Value;
	}

	public struct DeviceSettingItem
	{
		public string Setting;
		public object Value;
	}
}
