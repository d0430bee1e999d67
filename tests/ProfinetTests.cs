/*
 * Checks PROFINET function blocks by running them through Run.Host and reading their printed
 * outputs. Run.Of picks one block's lines by its 1-based position, and Run.Last or Run.Values
 * picks an output's printed values. Several tests chain blocks in one run, giving a later block an
 * earlier block's output written as @n.OUTPUT. Some tests first set up state directly on
 * DeviceStub services, such as queued alarms or missed frames. That state stays for the rest of
 * the process, so it matters what was set before each run.
 */
using System.Linq;
using DeviceStub;
using Xunit;

namespace Tests
{
    public class ProfinetTests
    {
        [Fact]
        public void Wrrec_WritesARecord_ThatRdrecReadsBack_AndAnUnknownRecordGivesTheDeviceStatus()
        {
            // The written record is 3 bytes in a BYTE[4] buffer, so reading index 7 back with
            // MLEN=4 gives LEN 3 and leaves the fourth byte at 00.
            string[] lines = Run.Host("--cycles", "200", "WRREC", "REQ=TRUE", "ID=16#1002", "INDEX=7", "LEN=3", "RECORD=BYTE[4]:1,2,3",
                "RDREC", "REQ=@1.DONE", "ID=16#1002", "INDEX=7", "MLEN=4", "RECORD=BYTE[4]");
            Assert.Equal("TRUE", Run.Last(lines, "VALID"));
            Assert.Equal("3", Run.Last(lines, "LEN"));
            Assert.Equal("[01 02 03 00]", Run.Last(Run.Of(lines, 2), "RECORD"));

            // Index 8 was never written to station 16#1002, so the read fails and STATUS prints
            // 0xDE80B000 in unsigned decimal.
            lines = Run.Host("--cycles", "200", "RDREC", "REQ=TRUE", "ID=16#1002", "INDEX=8", "MLEN=4", "RECORD=BYTE[4]");
            Assert.Equal("TRUE", Run.Last(lines, "ERROR"));
            Assert.Equal(0xDE80B000u.ToString(), Run.Last(lines, "STATUS"));
        }

        [Fact]
        public void IdToAddress_GivesTheStationsAddress_AndAddressToIdItsId_ButSystemOtherThan2IsF009()
        {
            // This is a round trip: 16#2001 becomes an address naming io-2, and converting that
            // address back prints ID 8193, which is 16#2001.
            string[] lines = Run.Host("--cycles", "200", "ID_TO_ADDRESS", "REQ=TRUE", "ID=16#2001", "ADDR=PN_ADDR", "ADDRESS_TO_ID", "REQ=@1.DONE", "ADDR=@1.ADDR");
            Assert.Contains("STATION_NAME='io-2'", Run.Last(Run.Of(lines, 1), "ADDR"));
            Assert.Equal("8193", Run.Last(Run.Of(lines, 2), "ID"));

            // A PN_ADDR left at its initial values is expected to give STATUS 61449, which is
            // 16#F009.
            lines = Run.Host("--cycles", "200", "ADDRESS_TO_ID", "REQ=TRUE", "ADDR=PN_ADDR");
            Assert.Equal("61449", Run.Last(lines, "STATUS"));
        }

        [Fact]
        public void RecvAlarm_GivesAQueuedAlarmOnce()
        {
            // The alarm is queued on the shared service before the run, so both RECV_ALARM blocks
            // see the same queue; 16#3001 prints as ID 12289.
            Device.Service<ProfinetAlarmService>().QueueAlarm(0x3001, 1, new byte[] { 7, 8, 9 });
            string[] alarm = { "REQ=TRUE", "MODE=2", "F_ID=16#3001", "MLEN=16", "AINFO=PN_ALARM_INFO" };
            string[] lines = Run.Host(new[] { "--cycles", "200", "RECV_ALARM" }.Concat(alarm).Concat(new[] { "RECV_ALARM" }).Concat(alarm).ToArray());
            // Assert.Single with a value demands exactly one TRUE among block 1's NEW prints. The
            // 3 data bytes land at the start of the 16-byte AINFO data, followed by zero.
            Assert.Single(Run.Values(Run.Of(lines, 1), "NEW"), "TRUE");
            Assert.Contains("12289", Run.Values(Run.Of(lines, 1), "ID"));
            Assert.Contains("3", Run.Values(Run.Of(lines, 1), "LEN"));
            Assert.Contains("DATA=[07 08 09 00", Run.Last(Run.Of(lines, 1), "AINFO"));
            // Block 2 completes, yet its NEW never turns TRUE, so the queued alarm went only to
            // block 1.
            Assert.Equal("TRUE", Run.Last(Run.Of(lines, 2), "DONE"));
            Assert.Equal(new[] { "FALSE" }, Run.Values(Run.Of(lines, 2), "NEW"));
        }

        [Fact]
        public void ArMgt_StopStateStart_ChangeAndReportTheArState_AndCmd4IsF019()
        {
            string[] lines = Run.Host("--cycles", "200", "AR_MGT", "REQ=TRUE", "CMD=3", "STAT_NAME=STRING[255]:io-3",
                "AR_MGT", "REQ=@1.DONE", "CMD=1", "STAT_NAME=STRING[255]:io-3", "AR_MGT", "REQ=@2.DONE", "CMD=2", "STAT_NAME=STRING[255]:io-3");
            // Each RESULT is the last one its own block printed, compared in block order. CMD=4 is
            // expected to give 61465, which is 16#F019.
            Assert.Equal(new[] { "1", "1", "2" }, new[] { 1, 2, 3 }.Select(n => Run.Last(Run.Of(lines, n), "RESULT")));
            Assert.Equal("61465", Run.Last(Run.Host("--cycles", "200", "AR_MGT", "REQ=TRUE", "CMD=4", "STAT_NAME=STRING[255]:io-3"), "STATUS"));
        }

        [Fact]
        public void ArStatistic_SingleReadsAStation_IterateHandsOutEachChangedStation_AndResetClearsThem()
        {
            ProfinetArStatisticService device = Device.Service<ProfinetArStatisticService>();
            // Reset first clears counts other tests left behind, so the global total below is
            // exactly 4 + 2 = 6.
            device.Reset();
            device.MissFrames("io-3", 4);
            device.MissFrames("io-1", 2);
            string[] lines = Run.Host("--cycles", "200", "AR_STATISTIC_SINGLE", "REQ=TRUE", "STAT_NAME=io-3");
            Assert.Equal(new[] { "4", "4", "1" }, new[] { "MISSED_FRAMES_TOTAL", "MISSED_FRAMES_ACTUAL", "CONNECTION_COUNT" }.Select(o => Run.Last(lines, o)));

            // Only block 1 has REQ. Its STAT_NAME starts at '' and then names io-3 and io-1, in
            // that order.
            lines = Run.Host("--cycles", "30", "AR_STATISTIC_ITERATE", "REQ=TRUE", "AR_STATISTIC_ITERATE");
            Assert.Equal(new[] { "''", "'io-3'", "'io-1'" }, Run.Values(Run.Of(lines, 1), "STAT_NAME"));
            Assert.Contains("6", Run.Values(Run.Of(lines, 1), "MISSED_FRAMES_GLOBAL"));

            device.MissFrames("io-2", 1);
            // Block 1's RESET clears the changed stations, including io-2 added just before. Block
            // 2's request then completes with STAT_NAME never moving off ''.
            lines = Run.Host("--cycles", "200", "AR_STATISTIC_ITERATE", "RESET=TRUE", "AR_STATISTIC_ITERATE", "REQ=TRUE");
            Assert.Equal("TRUE", Run.Last(Run.Of(lines, 2), "DONE"));
            Assert.Equal(new[] { "''" }, Run.Values(Run.Of(lines, 2), "STAT_NAME"));
        }

        [Fact]
        public void ArStatisticIterate_ReadsMissedFramesGlobal_AfterThePlcIsStoppedAndStartedAgain()
        {
            // This instance is initialised but never cycled here. The assertion needs its
            // MISSED_FRAMES_GLOBAL to match the service after two separate host runs, the second
            // coming after a new missed frame.
            var block = new Evlarel.Iec.Profinet.AR_STATISTIC_ITERATE();
            block.__Init();
            Run.Host("--cycles", "2", "AR_STATISTIC_ITERATE");
            Device.Service<ProfinetArStatisticService>().MissFrames("io-3", 1);
            Run.Host("--cycles", "50", "AR_STATISTIC_ITERATE");
            Assert.Equal(Device.Service<ProfinetArStatisticService>().ReadMissedFramesGlobal(), block.MISSED_FRAMES_GLOBAL);
        }

        [Fact]
        public void GetModuleDiffBlock_GivesOneModulePerRequest_WhileMoreAreAvailable_AndArUserId0IsF009()
        {
            string[] lines = Run.Host("--cycles", "60", "AR_STATISTIC_SINGLE", "REQ=TRUE", "STAT_NAME=io-1",
                "GET_MODULE_DIFF_BLOCK", "REQ=@1.DONE", "AR_USER_ID=2", "MODULE_DIFF_BLOCK=PN_MODULE_DIFF", "AR_STATISTIC_SINGLE");
            // The filter drops prints that still show AR_USER_ID=0, the initial value, so blocks
            // holds only module data. MORE_AVAILABLE's first three changes are FALSE, TRUE, FALSE,
            // one module per request.
            string[] blocks = Run.Values(Run.Of(lines, 2), "MODULE_DIFF_BLOCK").Where(b => !b.StartsWith("{AR_USER_ID=0")).ToArray();
            Assert.Equal(new[] { "FALSE", "TRUE", "FALSE" }, Run.Values(Run.Of(lines, 2), "MORE_AVAILABLE").Take(3));
            Assert.Contains("SLOT=1, IDENT_NUMBER=17", blocks[0]);
            Assert.Contains("SLOT=2, IDENT_NUMBER=34, STATE=1, NUM_OF_SUBMODULES=2", blocks[1]);
            Assert.Equal("61449", Run.Last(Run.Host("--cycles", "200", "GET_MODULE_DIFF_BLOCK", "REQ=TRUE", "AR_USER_ID=0", "MODULE_DIFF_BLOCK=PN_MODULE_DIFF"), "STATUS"));
        }

        [Fact]
        public void GetModuleDiffBlock_FillsEachElementOfAnArray_WithItsModuleAndSubmodules()
        {
            // With an array of two, one request fills both elements. Submodule NODE_IDs 8193 to
            // 8195 are 16#2001 to 16#2003.
            string block = Run.Last(Run.Host("--cycles", "200", "GET_MODULE_DIFF_BLOCK", "REQ=TRUE", "AR_USER_ID=2", "MODULE_DIFF_BLOCK=PN_MODULE_DIFF[2]"), "MODULE_DIFF_BLOCK");
            Assert.Contains("SLOT=1, IDENT_NUMBER=17, STATE=2, NUM_OF_SUBMODULES=1, SUBMODULES=[{NODE_ID=8193", block);
            Assert.Contains("SLOT=2, IDENT_NUMBER=34, STATE=1, NUM_OF_SUBMODULES=2, SUBMODULES=[{NODE_ID=8194, SUBSLOT=1, IDENT_NUMBER=513, STATE=1}, {NODE_ID=8195, SUBSLOT=2", block);
        }
    }
}
