/*
 * Checks the device's remoting services against the DeviceStub device. The ServiceManager
 * singleton hands out proxies whose calls return the stub's items. After a private EvlarelDomain
 * handler runs, those proxies count as uninitialized again, and interfaces the device does not
 * offer are refused. The other two tests run function blocks through Run.Host and compare their
 * last reported outputs. The diagnostics test changes the stub's shared items and sets them back
 * afterwards.
 */
using System;
using System.Reflection;
using Ade.CommonRemoting.Services;
using DeviceStub;
using Evlarel;
using Evlarel.Device.Interface.Services;
using Evlarel.System.Rsc.Services;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// A proxy for IDisposable, an interface the device does not offer, so initializing it is
        /// expected to fail.
        /// </summary>
        private class NotOfferedProxy : RemotingProxyBase
        {
            public NotOfferedProxy() : base(typeof(IDisposable), "Evlarel") { }
        }

        [Fact]
        public void ServiceManager_GivesWorkingProxies_AndInvalidatesThemOnReconnect()
        {
            Device.Start();
            ServiceManager manager = ServiceManager.Instance;
            var info = (DeviceInfoServiceProxy)manager.GetService(typeof(IDeviceInfoService), typeof(DeviceInfoServiceProxy));
            Assert.Equal("CONTROLLER 1000", info.GetItem("General.ArticleName"));
            // An unknown identifier does not fail the whole call: its slot in the result array is
            // expected to be null, which keeps positions aligned with the request.
            Assert.Equal(new object[] { 1042, null }, info.GetItems(new[] { "General.Firmware.Build", "No.Such.Item" }));

            var status = new DeviceStatusServiceProxy();
            Assert.False(manager.IsServiceInitialized(status));
            Assert.True(manager.InitializeService(status));
            Assert.True(manager.IsServiceInitialized(status));
            // The reconnect is simulated by invoking this private static handler through
            // reflection. Afterwards the same proxy must count as uninitialized and accept a fresh
            // InitializeService.
            typeof(EvlarelDomain).GetMethod("OnInitExceptionTask", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Assert.False(manager.IsServiceInitialized(status));
            Assert.True(manager.InitializeService(status));
            Assert.Equal(100, status.GetItem("Status.Ups.Health"));

            Assert.Null(manager.GetService(typeof(IDisposable), typeof(DeviceInfoServiceProxy)));
            Assert.False(manager.InitializeService(new NotOfferedProxy()));
        }

        [Fact]
        public void DeviceInfo_CopiesItemsOfTheResultsType_AndRejectsOtherTypesAndUnknownItems()
        {
            string[] text = Run.Host("--cycles", "100", "DEVICE_INFO", "REQ=TRUE", "IDENTIFIER=General.SerialNumber", "RESULT=STRING");
            Assert.Equal(("TRUE", "0", "'SN00042'"), (Run.Last(text, "DONE"), Run.Last(text, "STATUS"), Run.Last(text, "RESULT")));
            string[] number = Run.Host("--cycles", "100", "DEVICE_INFO", "REQ=TRUE", "IDENTIFIER=General.Firmware.Build", "RESULT=DINT");
            Assert.Equal(("TRUE", "0", "1042"), (Run.Last(number, "DONE"), Run.Last(number, "STATUS"), Run.Last(number, "RESULT")));
            // The item holds a DINT (1042 above), so asking for an INT is refused with ERROR and
            // STATUS 2, and RESULT stays at 0.
            string[] wrongType = Run.Host("--cycles", "100", "DEVICE_INFO", "REQ=TRUE", "IDENTIFIER=General.Firmware.Build", "RESULT=INT");
            Assert.Equal(("TRUE", "2", "0"), (Run.Last(wrongType, "ERROR"), Run.Last(wrongType, "STATUS"), Run.Last(wrongType, "RESULT")));
            string[] unknown = Run.Host("--cycles", "100", "DEVICE_INFO", "REQ=TRUE", "IDENTIFIER=No.Such.Item", "RESULT=DINT");
            Assert.Equal(("TRUE", "1"), (Run.Last(unknown, "ERROR"), Run.Last(unknown, "STATUS")));
        }

        [Fact]
        public void ReadUpsDiagnostics_ReadsTheDevicesItems_AndFailsWhenOneIsMissing()
        {
            DeviceStatus status = Device.Service<DeviceStatus>();
            status.Items["Status.Ups.ChargeLevel"] = 87;
            status.Items["Status.Ups.Health"] = 64;
            try
            {
                string[] lines = Run.Host("--cycles", "100", "READ_UPS_DIAGNOSTICS", "REQ=TRUE");
                Assert.Equal(("TRUE", "87", "64"), (Run.Last(lines, "DONE"), Run.Last(lines, "CHARGE_LEVEL"), Run.Last(lines, "HEALTH")));
                // With one item gone, the block is expected to report STATUS 1 and leave HEALTH at
                // 0 rather than fill in the item it could still read.
                status.Items.Remove("Status.Ups.ChargeLevel");
                lines = Run.Host("--cycles", "100", "READ_UPS_DIAGNOSTICS", "REQ=TRUE");
                Assert.Equal(("TRUE", "1", "0"), (Run.Last(lines, "ERROR"), Run.Last(lines, "STATUS"), Run.Last(lines, "HEALTH")));
            }
            finally
            {
                // Restoring 100 matters because the first test expects Status.Ups.Health to read
                // 100 from the same stub.
                status.Items["Status.Ups.ChargeLevel"] = 100;
                status.Items["Status.Ups.Health"] = 100;
            }
        }
    }
}
