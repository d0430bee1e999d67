// Stand-in for the controller's device information and device status services: the device's
// identity and status items by name; an unknown item is null.
using System;
using System.Collections.Generic;
using Evlarel.Device.Interface.Services;

namespace DeviceStub
{
    public abstract class DeviceItems
    {
        public readonly Dictionary<string, object> Items = new Dictionary<string, object>();

        public object GetItem(string identifier)
        {
            Items.TryGetValue(identifier, out object value);
            return value;
        }

        public object[] GetItems(string[] identifiers)
        {
            return Array.ConvertAll(identifiers, GetItem);
        }
    }

    public class DeviceInfo : DeviceItems, IDeviceInfoService
    {
        public DeviceInfo()
        {
            Items["General.VendorName"] = "Evlarel";
            Items["General.ArticleName"] = "CONTROLLER 1000";
            Items["General.ArticleNumber"] = "1000001";
            Items["General.SerialNumber"] = "SN00042";
            Items["General.Firmware.Version"] = "1.0.0";
            Items["General.Firmware.Build"] = 1042;
            Items["General.Hardware.Version"] = "01";
            Items["General.Hardware.Revision"] = (ushort)1;
        }
    }

    /// <summary>
    /// Each status item keeps the fixed value set here, unlike a device's status service, whose CPU
    /// load, temperature and UPS values change while it runs.
    /// </summary>
    public class DeviceStatus : DeviceItems, IDeviceStatusService
    {
        public DeviceStatus()
        {
            Items["Status.Ups.ChargeLevel"] = 100;
            Items["Status.Ups.Health"] = 100;
            Items["Status.Cpu.Load"] = 12;
            Items["Status.Board.Temperature"] = 41;
        }
    }
}
