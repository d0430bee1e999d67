/*
 * Runs the device-service blocks in the example host, several instances in one run: an input such
 * as REQ=@1.DONE feeds an instance from an earlier one's output, so the requests follow each
 * other, and Run.Of picks the lines of one instance. Typed inputs such as STRING[4]:el give a
 * value's type and text. Device is reached directly to seed counters or to withdraw a service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DeviceStub;
using Evlarel.System.Lm.Services;
using Xunit;

namespace Tests
{
    public class DeviceBlockTests
    {
        [Fact]
        public void GetLangString_GivesTheTextOfEachLanguage_AndTheServiceCodeForAnUnknownId()
        {
            // The third request starts once the second is DONE and asks for a name the service
            // does not know, which ends in ERROR with STATUS 11.
            string[] lines = Run.Host("--cycles", "200",
                "GET_LANG_STRING", "REQ=TRUE", "LANG_CODE=en", "STRING_NAME=MSG_DOOR_OPEN",
                "GET_LANG_STRING", "REQ=@1.DONE", "LANG_CODE=de", "STRING_NAME=MSG_DOOR_OPEN",
                "GET_LANG_STRING", "REQ=@2.DONE", "LANG_CODE=de", "STRING_NAME=MSG_NONE");
            Assert.Equal("'Door open'", Run.Last(Run.Of(lines, 1), "LOCALIZED_STRING"));
            Assert.Equal("'Tür offen'", Run.Last(Run.Of(lines, 2), "LOCALIZED_STRING"));
            Assert.Equal("TRUE", Run.Last(Run.Of(lines, 2), "DONE"));
            Assert.Equal(("TRUE", "FALSE", "11"), (Run.Last(Run.Of(lines, 3), "ERROR"), Run.Last(Run.Of(lines, 3), "DONE"), Run.Last(Run.Of(lines, 3), "STATUS")));
        }

        [Fact]
        public void GetLangWString_GivesTheTextAsWString_And20Or21ForAnInputThatIsNoString()
        {
            // The third instance starts on the second one's ERROR, since a request refused for a
            // wrong input type never reaches DONE.
            string[] lines = Run.Host("--cycles", "200",
                "GET_LANG_WSTRING", "REQ=TRUE", "LANG_CODE=STRING[4]:el", "STRING_NAME=WSTRING[20]:MSG_DOOR_OPEN",
                "GET_LANG_WSTRING", "REQ=@1.DONE", "LANG_CODE=DINT", "STRING_NAME=STRING[20]:MSG_DOOR_OPEN",
                "GET_LANG_WSTRING", "REQ=@2.ERROR", "LANG_CODE=WSTRING[4]:en", "STRING_NAME=BYTE[4]");
            Assert.Equal("\"Πόρτα ανοιχτή\"", Run.Last(Run.Of(lines, 1), "LOCALIZED_STRING"));
            Assert.Equal("TRUE", Run.Last(Run.Of(lines, 1), "DONE"));
            // A LANG_CODE that is no string gives STATUS 20, a STRING_NAME that is none (BYTE[4])
            // gives 21.
            Assert.Equal(("20", "TRUE"), (Run.Last(Run.Of(lines, 2), "STATUS"), Run.Last(Run.Of(lines, 2), "ERROR")));
            Assert.Equal(("21", "TRUE"), (Run.Last(Run.Of(lines, 3), "STATUS"), Run.Last(Run.Of(lines, 3), "ERROR")));
        }

        [Fact]
        public void NetloadLimiterStatistic_ReadsAndResets_RejectsReqWithReset_AndReportsAnUnknownInterface()
        {
            Device.Start();
            // Counts on interface 2 before the blocks run; the 1200 shows up as a PEAK in the
            // first reading.
            Device.Service<NetloadLimiterStatisticService>().Count(2, 1200, 5000);
            // In order: read, reset, read again (all zero), REQ and RESET together, then interface
            // 9, which nothing counted.
            string[] lines = Run.Host("--cycles", "300",
                "NETLOAD_LIMITER_STATISTIC", "REQ=TRUE", "NETWORK_INTERFACE_ID=2",
                "NETLOAD_LIMITER_STATISTIC", "RESET=@1.DONE", "NETWORK_INTERFACE_ID=2",
                "NETLOAD_LIMITER_STATISTIC", "REQ=@2.DONE", "NETWORK_INTERFACE_ID=2",
                "NETLOAD_LIMITER_STATISTIC", "REQ=@3.DONE", "RESET=@3.DONE", "NETWORK_INTERFACE_ID=2",
                "NETLOAD_LIMITER_STATISTIC", "REQ=@4.ERROR", "NETWORK_INTERFACE_ID=9");
            Assert.Contains("PACKET_LIMITER={MOVING_AVERAGE=", Run.Last(Run.Of(lines, 1), "STATISTIC_RESULT"));
            Assert.Contains("PEAK=1200, LIMITING_DURATION=", Run.Last(Run.Of(lines, 1), "STATISTIC_RESULT"));
            Assert.Equal(("TRUE", "0"), (Run.Last(Run.Of(lines, 2), "DONE"), Run.Last(Run.Of(lines, 2), "STATUS")));
            string zero = "{MOVING_AVERAGE=0, MOVING_AVERAGE_MAX=0, PEAK=0, LIMITING_DURATION=0, LIMITING_EVENT_COUNT=0}";
            Assert.StartsWith("{NETWORK_INTERFACE_ID=2, PACKET_LIMITER=" + zero + ", BYTE_LIMITER=" + zero, Run.Last(Run.Of(lines, 3), "STATISTIC_RESULT"));
            // REQ with RESET at once is refused with STATUS 5, and instance 5 starts on that
            // ERROR; interface 9 answers STATUS 1.
            Assert.Equal(("5", "TRUE"), (Run.Last(Run.Of(lines, 4), "STATUS"), Run.Last(Run.Of(lines, 4), "ERROR")));
            Assert.Equal(("1", "TRUE"), (Run.Last(Run.Of(lines, 5), "STATUS"), Run.Last(Run.Of(lines, 5), "ERROR")));
        }

        [Fact]
        public void LicenseStatus_ReportsNotLicensed_And102WhenTheDeviceOffersNoLicenceService()
        {
            string[] lines = Run.Host("--cycles", "200", "LICENSE_STATUS", "REQ=TRUE", "PRODUCT_CODE=1234", "FEATURE_CODE=1");
            // Not licensed is a completed answer, STATUS 2 with DONE TRUE, not an error; an input
            // name the block lacks is refused by the host.
            Assert.Equal(("2", "TRUE"), (Run.Last(lines, "STATUS"), Run.Last(lines, "DONE")));
            Assert.Throws<ArgumentException>(() => Run.Host("LICENSE_STATUS", "REQ=TRUE", "transferStatus=1"));

            // The device stops offering the service: its entry gets a name no proxy asks for.
            Device.Start();
            // Reflection reaches Device's private static services list; the entry is swapped in
            // place and put back in finally, so later tests find the licence service again.
            var services = (List<KeyValuePair<Type, object>>)typeof(Device).GetField("services", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            int i = services.FindIndex(s => s.Key == typeof(ILicenseStatusService));
            KeyValuePair<Type, object> offered = services[i];
            services[i] = new KeyValuePair<Type, object>(typeof(object), null);
            try
            {
                lines = Run.Host("--cycles", "200", "LICENSE_STATUS", "REQ=TRUE", "PRODUCT_CODE=1234", "FEATURE_CODE=1");
            }
            finally
            {
                services[i] = offered;
            }
            // Without the service the block ends with STATUS 102 and ERROR, never DONE.
            Assert.Equal(("102", "TRUE", "FALSE"), (Run.Last(lines, "STATUS"), Run.Last(lines, "ERROR"), Run.Last(lines, "DONE")));
        }
    }
}
