/*
 * Exercises device service proxies obtained from ServiceManager, comparing what each proxy call
 * returns with what the matching DeviceStub service holds or was given directly. Proxy<T> starts
 * the device, runs the domain's private OnSetupPlc, points DEVICE_FILE_ROOT at one temporary
 * folder, and only then asks ServiceManager for the proxy. Services keep their state for the whole
 * process, and Run.cs turns off test parallelization for the assembly. Tests therefore compare
 * against values they set or read themselves, such as the restart count. Some end by putting a
 * service back into a usable state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DeviceStub;
using Evlarel;
using Evlarel.Device.Interface.Services;
using Evlarel.Hardware.Nim.Services;
using Evlarel.Io.ProfinetStack.Controller.Services;
using Evlarel.Io.ProfinetStack.System.Services;
using Evlarel.Plc.Domain.Services;
using Evlarel.Plc.Gds.Services;
using Evlarel.Services.DataLogger.Services;
using Evlarel.Services.OpcUAServer.Services;
using Evlarel.Services.Redundancy.Services;
using Evlarel.Services.SpnsProxy.Services;
using Evlarel.Services.TraceController.Services;
using Evlarel.System.Commons.Services.Io;
using Evlarel.System.Nm.Services;
using Evlarel.System.Rsc.Services;
using Xunit;

namespace Tests
{
    /// <summary>The proxies no block uses, got from ServiceManager as a PLC program's own code gets them, against their services in the device stand-in.</summary>
    public class ProxyServiceTests
    {
        /// <summary>
        /// Created once, when the class is first used, and shared by every file, directory and
        /// trace test, so those tests use distinct paths such as /d1, /f.txt, /info and /trace.cfg.
        /// A proxy path like /d1/sub is checked on disk under this folder. The folder is not
        /// removed afterwards.
        /// </summary>
        private static readonly string Files = Directory.CreateTempSubdirectory("device-files").FullName;

        /// <summary>
        /// The order is device start, setup, file root, then lookup. GetMethod returns null if no
        /// private static OnSetupPlc exists, and Invoke then throws NullReferenceException. The
        /// cast throws InvalidCastException when ServiceManager hands back an object that is not T.
        /// </summary>
        private static T Proxy<T>(Type service)
        {
            Device.Start();
            // It is invoked on null because the method is static; its single argument is false.
            typeof(EvlarelDomain).GetMethod("OnSetupPlc", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { false });
            Environment.SetEnvironmentVariable("DEVICE_FILE_ROOT", Files);
            return (T)ServiceManager.Instance.GetService(service, typeof(T));
        }

        [Fact]
        public void DeviceControl_ResetsSettingsToFactoryValues_AndRefusesAnUnknownType()
        {
            // Time.Zone is set away from its factory value directly on the service. Reading UTC
            // afterwards shows that reset type 1 went through the proxy to the same settings.
            var p = Proxy<DeviceControlServiceProxy>(typeof(IDeviceControlService));
            Device.Service<DeviceSettingsService>().WriteValue(new DeviceSettingItem { Setting = "Time.Zone", Value = "CET" });
            Assert.Equal(AccessErrorCode.None, p.ResetToFactoryDefaults(1));
            Assert.Equal("UTC", Device.Service<DeviceSettingsService>().ReadValue("Time.Zone").Value);
            // The restart count is read first because earlier tests may already have restarted the
            // device; only the increase of one is checked.
            int restarts = Device.Service<DeviceControlService>().Restarts;
            p.RestartDevice();
            Assert.Equal(restarts + 1, Device.Service<DeviceControlService>().Restarts);
            // Type 9 is refused with the same code by both reset and firmware update.
            Assert.Equal(DeviceControlService.UnknownType, p.ResetToFactoryDefaults(9));
            Assert.Equal(DeviceControlService.UnknownType, p.StartFirmwareUpdate(9));
        }

        [Fact]
        public void DeviceSettings_ReadBackWhatWasWritten_AndUnknownSettingsGiveTheirCode()
        {
            var p = Proxy<DeviceSettingsServiceProxy>(typeof(IDeviceSettingsService));
            // The value is stored as object, so the read compares a boxed false.
            Assert.Equal(AccessErrorCode.None, p.WriteValue(new DeviceSettingItem { Setting = "Services.WebServer.Enabled", Value = false }));
            Assert.Equal(false, p.ReadValue("Services.WebServer.Enabled").Value);
            // ReadValues answers item by item in request order, so a known and an unknown setting
            // give None and UnknownSetting side by side.
            Assert.Equal(new[] { AccessErrorCode.None, DeviceSettingsService.UnknownSetting }, p.ReadValues(new[] { "Time.Zone", "No.Such" }).Select(r => r.ErrorCode));
            Assert.Equal(DeviceSettingsService.UnknownSetting, p.WriteValue(new DeviceSettingItem { Setting = "No.Such", Value = 1 }));
        }

        [Fact]
        public void NetloadLimiter_KeepsSettingsPerInterface_AndUnknownInterfacesGiveTheirCode()
        {
            var p = Proxy<NetloadLimiterServiceProxy>(typeof(INetloadLimiterService));
            // Interface 1 exists and 9 does not. After a byte limit of 5000 and a disabled packet
            // limiter, the state shows only the byte limiter active.
            Assert.Equal(NetloadLimiterErrorCode.None, p.SetByteLimit(1, 5000));
            Assert.Equal(NetloadLimiterErrorCode.None, p.DisablePacketLimiter(1));
            Assert.Equal(NetloadLimiterErrorCode.None, p.GetSettings(1, out NetloadLimiterSettings s));
            Assert.Equal(5000u, s.ByteLimit);
            Assert.Equal(NetloadLimiterErrorCode.None, p.GetState(1, out NetloadLimiterState state));
            Assert.True(state.ByteLimiterActive && !state.PacketLimiterActive);
            // Packet limiting is switched back on for interface 1, and later calls in the process
            // find it enabled.
            Assert.Equal(NetloadLimiterErrorCode.None, p.EnablePacketLimiter(1));
            Assert.Equal(NetloadLimiterErrorCode.UnknownNetworkInterface, p.SetPacketLimit(9, 10));
            Assert.Equal(NetloadLimiterErrorCode.UnknownNetworkInterface, p.GetState(9, out _));
        }

        [Fact]
        public void Configuration_ReadsBackWhatWasWritten_AndUnknownNamesGiveTheirCode()
        {
            var p = Proxy<ConfigurationServiceProxy>(typeof(IConfigurationService));
            // GetControllerName gives the StationName just written, so both read one value.
            // SendClock comes back boxed as uint 32.
            Assert.Equal(ConfigurationErrorCode.None, p.Write("StationName", "plc-2"));
            Assert.Equal("plc-2", p.GetControllerName());
            Assert.Equal(ConfigurationErrorCode.None, p.Read("SendClock", out object clock));
            Assert.Equal(32u, clock);
            Assert.Equal(new[] { "io-1", "io-2", "io-3" }, p.GetDeviceNames());
            // Besides returning UnknownName, an unknown name sets the out value to null.
            Assert.Equal(ConfigurationService.UnknownName, p.Read("No.Such", out object none));
            Assert.Null(none);
        }

        [Fact]
        public void ArData_AnswersPerAr_AndUnknownArsReadNull()
        {
            var p = Proxy<ArDataServiceProxy>(typeof(IArDataService));
            // GetAllArInfo is indexed from zero, so element 1 is the second AR, io-2. AR id 1 is
            // io-1, as the attribute read below shows.
            Assert.Equal("io-2", p.GetAllArInfo()[1].StationName);
            Assert.Equal(new[] { "StationName", "ArState" }, p.GetAllArAttributeNames(1));
            // io-1's state is read from the AR management service at run time, so the expected
            // value follows whatever state the shared device holds.
            Device.Service<IArManagementService>().GetArState("io-1", out uint state);
            Assert.Equal(new object[] { "io-1", state }, p.GetAttributeValues(1, new[] { "StationName", "ArState" }).Select(r => r.Value));
            // Diagnosis comes back per requested id, in order. AR 2 gives bytes {1, 0}, and
            // unknown AR 9 still gets an entry, with null Data.
            DiagnosticResult[] diagnosis = p.GetArDiagnosis(new ushort[] { 2, 9 });
            Assert.Equal(new byte[] { 1, 0 }, diagnosis[0].Data);
            Assert.Null(diagnosis[1].Data);
            // Unknown ARs give null in two forms: a result whose Value is null for one attribute,
            // and null instead of a name array.
            Assert.Null(p.GetAttributeValue(9, "StationName").Value);
            Assert.Null(p.GetAllArAttributeNames(9));
        }

        [Fact]
        public void DiagnosisQuery_FindsAStationsDiagnoses_AndNoneForAnUnknownStation()
        {
            var p = Proxy<DiagnosisQueryServiceProxy>(typeof(IDiagnosisQueryService));
            // A recursive search over io-2 finds exactly one diagnosis, on channel 3. The
            // non-recursive query at slot 2, subslot 1 finds none, and an unknown station finds
            // none either.
            DiagnosisItem item = Assert.Single(p.Query(new DiagnosisSource { StationName = "io-2", Recursive = true }, 0, 0));
            Assert.Equal(3, item.Source.Channel);
            Assert.Empty(p.Query(new DiagnosisSource { StationName = "io-2", Slot = 2, Subslot = 1 }, 0, 0));
            Assert.Empty(p.Query(new DiagnosisSource { StationName = "io-9", Recursive = true }, 0, 0));
        }

        [Fact]
        public void TextLookup_GivesTextsOfKnownNodesAndCodes_AndNullOtherwise()
        {
            var p = Proxy<TextLookupServiceProxy>(typeof(ITextLookupService));
            // Texts are keyed by node and code: node 16#2001 error type 1 and node 16#1001 alarm
            // reason 1 both have English texts. An unknown node, or a known one asked in language
            // xx, gives null.
            Assert.Equal("Short circuit", p.GetChannelErrorTypeInfo(0x2001, 1, 0, "en").Name);
            Assert.Equal("io-2", p.GetDeviceIdentityInfo(2, "en").StationName);
            Assert.Equal("Process value above limit", p.GetChannelProcessAlarmReasonInfo(0x1001, 1, 0, "en").Name);
            Assert.Null(p.GetNodeIdentityInfo(0x9999, "en"));
            Assert.Null(p.GetChannelErrorTypeInfo(0x2001, 1, 0, "xx"));
        }

        [Fact]
        public void TextLookup2_GivesManufacturerDiagnosisTexts_AndNullForAnUnknownNode()
        {
            var p = Proxy<TextLookupService2Proxy>(typeof(ITextLookupService2));
            // The expected detail AB-01 matches the USI data bytes 0xAB and 1, each written as two
            // hex digits and joined by a dash.
            Assert.Equal("Submodule 2.1", p.GetNodeIdentityInfo(0x1002, "en").SubmoduleName);
            Assert.Equal("AB-01", p.GetUsiDiagnosisInfo(0x1001, new UsiDiagnosisInformation { UserStructureIdentifier = 1, Data = new byte[] { 0xAB, 1 } }, "en").Detail);
            // An unknown node gives null even for an empty USI structure.
            Assert.Null(p.GetUsiDiagnosisInfo(0x9999, new UsiDiagnosisInformation(), "en"));
        }

        [Fact]
        public void PlcManager_ReportsTheStateStartAndStopLeft_AndRefusesAnUnknownStartKind()
        {
            var p = Proxy<PlcManagerServiceProxy>(typeof(IPlcManagerService));
            // Stop and start kind 1 each move the shared PLC state; an undefined kind 7 throws
            // instead of returning a code.
            p.Stop(false);
            Assert.Equal(PlcManagerService.Stopped, p.GetPlcState());
            p.Start((PlcStartKind)1, false);
            Assert.Equal(PlcManagerService.Running, p.GetPlcState());
            Assert.Throws<InvalidOperationException>(() => p.Start((PlcStartKind)7, false));
        }

        [Fact]
        public void PlcManager2_LoadsChangesAndRestarts_AndRefusesAnUnknownStartKind()
        {
            var p = Proxy<PlcManagerService2Proxy>(typeof(IPlcManagerService2));
            // Load leaves the PLC stopped, and a restart followed by Change ends with it running.
            p.Load(false);
            Assert.Equal(PlcManagerService.Stopped, p.GetPlcState());
            p.Restart(0, true);
            p.Change(false);
            Assert.Equal(PlcManagerService.Running, p.GetPlcState());
            // Restart refuses kind 9 by throwing. The closing Start leaves the shared PLC running.
            Assert.Throws<InvalidOperationException>(() => p.Restart((PlcStartKind)9, false));
            p.Start(0, false);
        }

        [Fact]
        public void PlcInfo_GivesThePlcState_AndNullForAnUnknownId()
        {
            var p = Proxy<PlcInfoServiceProxy>(typeof(IPlcInfoService));
            // The start is made on the service itself, and the info service reports it: id 1 gives
            // the state, id 2 the last start kind, and unknown id 99 a null in its place.
            Device.Service<PlcManagerService>().Start((PlcStartKind)2, false);
            Assert.Equal(new object[] { PlcManagerService.Running, (PlcStartKind)2, null }, p.GetInfos(new PlcInfoId[] { (PlcInfoId)1, (PlcInfoId)2, (PlcInfoId)99 }));
            Assert.Null(p.GetInfo((PlcInfoId)99));
        }

        [Fact]
        public void DataAccess_ReadsBackWhatWasWritten_AndAnUnknownPortReadsNull()
        {
            var p = Proxy<DataAccessServiceProxy>(typeof(IDataAccessService));
            // Ports are addressed by full path. The ESM exception data can be read down to an
            // array element's field, and an unknown port reads a null value.
            Assert.Equal(DataAccessError.None, p.WriteSingle(new WriteItem { PortName = "Arp.Plc.Eclr/Main.count", Value = 5 }));
            Assert.Equal(5, p.ReadSingle("Arp.Plc.Eclr/Main.count").Value);
            Assert.Equal(DataAccessError.None, p.Read(new[] { "Evlarel.Plc.Esm/ESM_DATA.EXCEPTION_INFOS[0].TYPE_ID" })[0].Error);
            Assert.Null(p.ReadSingle("No.Such.Port").Value);
        }

        [Fact]
        public void Subscription_SamplesAndRecordsVariables_AndUnknownNamesGiveTheirCodes()
        {
            var p = Proxy<SubscriptionServiceProxy>(typeof(ISubscriptionService));
            // The value is seeded through the data access service, so the subscription has 7 to
            // sample.
            Device.Service<IDataAccessService>().WriteSingle(new WriteItem { PortName = "Arp.Plc.Eclr/Main.speed", Value = 7 });
            uint id = p.CreateRecordingSubscription(3);
            // AddVariables gives one code per name, in order. Reading before Subscribe gives
            // NotSubscribed.
            Assert.Equal(new[] { DataAccessError.None, SubscriptionService.UnknownVariable }, p.AddVariables(id, new[] { "Arp.Plc.Eclr/Main.speed", "No.Such" }));
            Assert.Equal(SubscriptionService.NotSubscribed, p.ReadValues(id, out _));
            Assert.Equal(DataAccessError.None, p.Subscribe(id, 10));
            Assert.Equal(DataAccessError.None, p.ReadValues(id, out object[] values));
            Assert.Equal(new object[] { 7 }, values);
            // Each record lists TimeStamp first, so index 1 of the first record holds the speed,
            // 7.
            p.GetTimeStampedVariableInfos(id, out VariableInfo[] infos);
            Assert.Equal(new[] { "TimeStamp", "Arp.Plc.Eclr/Main.speed" }, infos.Select(i => i.Name));
            Assert.Equal(DataAccessError.None, p.ReadRecords(id, 10, out object[] records));
            Assert.Equal(7, ((object[])records[0])[1]);
            // After deletion the id is unknown to further calls, including AddVariable.
            Assert.Equal(DataAccessError.None, p.DeleteSubscription(id));
            Assert.Equal(SubscriptionService.UnknownSubscription, p.AddVariable(id, "Arp.Plc.Eclr/Main.speed"));
        }

        [Fact]
        public void DataLogger2_KeepsSessionsOnceCreated_AndUnknownNamesGiveTheirCodes()
        {
            var p = Proxy<DataLoggerService2Proxy>(typeof(IDataLoggerService2));
            Device.Service<IDataAccessService>().WriteSingle(new WriteItem { PortName = "Arp.Plc.Eclr/Main.level", Value = 1.5 });
            // The second argument is what GetSessionConfiguration later reports as persistent.
            // Creating log again gives SessionExists, even with that argument changed.
            Assert.Equal(Evlarel.Services.DataLogger.Services.ErrorCode.None, p.CreateSession("log", true));
            Assert.Equal(DataLoggerService.SessionExists, p.CreateSession("log", false));
            p.ConfigureSession("log", new[] { new SessionProperty { Name = "rotation", Value = "daily" } });
            p.GetSessionConfiguration("log", out SessionProperty[] properties, out bool persistent);
            // Single() requires that ConfigureSession's one property is the only one read back.
            Assert.True(persistent && properties.Single().Value == "daily");
            Assert.Equal(new[] { Evlarel.Services.DataLogger.Services.ErrorCode.None, DataLoggerService.UnknownVariable },
                p.SetVariables("log", new[] { "Arp.Plc.Eclr/Main.level", "No.Such" }));
            // GetSessionNames finds sessions by a variable they log, and log is the only one
            // holding Main.level.
            Assert.Equal(new[] { "log" }, p.GetSessionNames("Arp.Plc.Eclr/Main.level"));
            Assert.Equal(DataLoggerService.UnknownSession, p.StartSession("nope"));
            // With log removed, a later CreateSession of that name in the same process would not
            // meet SessionExists.
            Assert.Equal(Evlarel.Services.DataLogger.Services.ErrorCode.None, p.RemoveSession("log"));
            Assert.DoesNotContain("log", p.ListSessionNames());
        }

        [Fact]
        public void Directory_MakesCopiesAndMovesFolders_AndAMissingFolderGivesNotFound()
        {
            var p = Proxy<DirectoryServiceProxy>(typeof(IDirectoryService));
            // Create makes both levels at once, so a.txt can be written straight into d1/sub on
            // disk. Creating d1 again gives AlreadyExists.
            Assert.Equal(FileSystemError.None, p.Create("/d1/sub"));
            File.WriteAllText(Path.Combine(Files, "d1/sub/a.txt"), "a");
            Assert.Equal(FileService.AlreadyExists, p.Create("/d1"));
            // The copy d2 is moved back onto d1 with the flag set. Afterwards d1 still holds
            // sub/a.txt and d2 is gone.
            Assert.Equal(FileSystemError.None, p.Copy("/d1", "/d2", false));
            Assert.Equal(FileSystemError.None, p.Move("/d2", "/d1", true));
            Assert.True(File.Exists(Path.Combine(Files, "d1/sub/a.txt")) && !p.Exists("/d2"));
            // Clear empties d1 but keeps the folder; listing its entries would throw if it had
            // been deleted.
            Assert.Equal(FileSystemError.None, p.Clear("/d1"));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Files, "d1")));
            // Missing folders give FileService.NotFound, the same code the file proxy uses.
            Assert.Equal(FileService.NotFound, p.Delete("/nope"));
        }

        [Fact]
        public void File_WritesReadsAndCopiesFiles_AndAMissingFileGivesNotFound()
        {
            var p = Proxy<FileServiceProxy>(typeof(IFileService));
            // A second write with the flag false meets the existing file and gives AlreadyExists.
            Assert.Equal(FileSystemError.None, p.Write("/f.txt", true, null, new MemoryStream(new byte[] { 1, 2, 3 })));
            Assert.Equal(FileService.AlreadyExists, p.Write("/f.txt", false, null, new MemoryStream()));
            // No earlier step makes the target folder /copies, yet the copy succeeds. Reading it
            // with the Size trait returns its three bytes and one trait, the length 3 as a long.
            Assert.Equal(FileSystemError.None, p.Copy(true, false, "/f.txt", "/copies/f.txt"));
            Assert.Equal(FileSystemError.None, p.Read(FileSystemInfoService.Size, "/copies/f.txt", out Stream data, out TraitItem[] traits));
            Assert.Equal(new byte[] { 1, 2, 3 }, ((MemoryStream)data).ToArray());
            Assert.Equal(3L, traits.Single().Value);
            // A missing file gives NotFound on read. The move has an existing source but a target
            // folder that does not exist, and with both flags false it gives NotFound, unlike the
            // copy above.
            Assert.Equal(FileService.NotFound, p.Read(0, "/nope.txt", out data, out traits));
            Assert.Equal(FileService.NotFound, p.Move(false, false, "/f.txt", "/nope/f.txt"));
        }

        [Fact]
        public void FileSystemInfo_GivesPermissionsTraitsAndSpace_AndAMissingPathGivesNotFound()
        {
            var p = Proxy<FileSystemInfoServiceProxy>(typeof(IFileSystemInfoService));
            // i.txt is made with System.IO and holds the four bytes of "info", so the first trait
            // below reads 4.
            Directory.CreateDirectory(Path.Combine(Files, "info"));
            File.WriteAllText(Path.Combine(Files, "info/i.txt"), "info");
            // Permissions are cast from UnixFileMode, so the test relies on the two enums sharing
            // bit values. After removal, the OtherRead bit reads as clear.
            Assert.Equal(FileSystemError.None, p.RemovePermissions("/info/i.txt", (Permissions)UnixFileMode.OtherRead));
            Assert.Equal(FileSystemError.None, p.GetPermissions("/info/i.txt", out Permissions permissions));
            Assert.Equal((Permissions)0, permissions & (Permissions)UnixFileMode.OtherRead);
            // Asking for every supported trait fills TraitItems, and the first item is 4, the
            // file's length.
            Assert.Equal(FileSystemError.None, p.GetFileSystemTraitsEntry(p.GetSupportedTraits(), "/info/i.txt", out FileSystemTraitsEntry entry));
            Assert.Equal(4L, entry.TraitItems[0].Value);
            // Space is checked only for consistency: total at least free, and free above zero.
            Assert.Equal(FileSystemError.None, p.GetSpaceInfo("/info", out SpaceInfo space));
            Assert.True(space.TotalSize >= space.FreeSpace && space.FreeSpace > 0);
            // /info, made above, is among the root directories, while a missing path gives
            // NotFound.
            Assert.Contains("/info", p.GetRootDirectories());
            Assert.Equal(FileService.NotFound, p.GetPermissions("/nope", out _));
        }

        [Fact]
        public void NotificationManager_RegistersAndSends_AndUnknownNamesGiveZeroOrNull()
        {
            var p = Proxy<NotificationManagerServiceProxy>(typeof(INotificationManagerService));
            // Severity 2 and the payload type name are stored with the registration, and the id
            // then maps back from the name.
            uint id = p.RegisterNotification("Tests.Alarm", "tests", (Severity)2, "System.String");
            Assert.Equal(id, p.GetNotificationNameId("Tests.Alarm"));
            // Arguments are evaluated left to right, so the count is read before the send, which
            // returns that count plus one.
            Assert.Equal(p.GetNumberOfSubmittedNotifications() + 1, p.SendNotification(id, DateTime.UtcNow, new object[] { "hi" }));
            Assert.Equal("tests", p.GetNotificationRegistration(id).SenderName);
            Assert.Equal("System.String", p.GetPayloadTypeName(p.GetPayloadTypeId("System.String")));
            // Unregistering keeps the id listed under the Unregistered status, and sending to it
            // then returns 0.
            p.UnregisterNotification(id);
            Assert.Contains(id, p.GetNotificationNameIdsByStatus(NotificationManagerService.Unregistered));
            Assert.Equal(0ul, p.SendNotification(id, DateTime.UtcNow, new object[0]));
            // Unknown names give id 0, and unknown ids give a null name.
            Assert.Equal(0u, p.GetNotificationNameId("No.Such"));
            Assert.Null(p.GetNotificationName(9999));
        }

        [Fact]
        public void Redundancy_KeepsTheRoleAndSwitchesOver_AndAnUnknownRoleGivesItsCode()
        {
            // Primary switches over to Backup. GetType here is the proxy's own method returning
            // the redundancy type, not object.GetType, because p is typed as the proxy class.
            var p = Proxy<RedundancyServiceProxy>(typeof(IRedundancyService));
            Assert.Equal(Evlarel.Services.Redundancy.Services.ErrorCode.None, p.SetType(RedundancyService.Primary));
            p.SwitchOver();
            Assert.Equal(RedundancyService.Backup, p.GetType());
            p.SetSynchronizeRtcEnable(true);
            Assert.True(p.GetSynchronizeRtcEnable());
            // Undefined type 7 is refused with UnknownType. After setting Single, a switchover
            // gives NotRedundant, and the shared service is left Single.
            Assert.Equal(RedundancyService.UnknownType, p.SetType((RedundancyType)7));
            p.SetType(RedundancyService.Single);
            Assert.Equal(RedundancyService.NotRedundant, p.SwitchOver());
        }

        [Fact]
        public void Spns_WritesAndReadsCoprocessorMemory_AndAnUnknownCommandGivesItsStatus()
        {
            var p = Proxy<SpnsServiceProxy>(typeof(ISpnsService));
            // The read {1, 10, 2} returns status Done followed by the bytes 7, 8 that {2, 10, 7,
            // 8} sent before. Each response here starts with a status byte.
            p.Invoke(new byte[] { 2, 10, 7, 8 }, out byte[] response);
            Assert.Equal(new[] { SpnsService.Done }, response);
            p.Invoke(new byte[] { 1, 10, 2 }, out response);
            Assert.Equal(new byte[] { SpnsService.Done, 7, 8 }, response);
            // An unknown first byte, 9, gives only the UnknownCommand status.
            p.Invoke(new byte[] { 9, 0 }, out response);
            Assert.Equal(new[] { SpnsService.UnknownCommand }, response);
            // Starting an update moves the status to Updating.
            p.StartSpnsFirmwareUpdate(0);
            Assert.Equal(SpnsService.Updating, p.GetSpnsFirmwareUpdateStatus());
        }

        [Fact]
        public void TraceController_RunsSessionsLoadedFromFiles_AndUnknownSessionsGiveFalse()
        {
            var p = Proxy<TraceControllerServiceProxy>(typeof(ITraceControllerService));
            // The configuration file is written under the file root and loaded by its device path
            // /trace.cfg. Its text puts session s into snapshot mode.
            File.WriteAllText(Path.Combine(Files, "trace.cfg"), "mode snapshot");
            Assert.True(p.LoadSessionConfiguration("s", "/trace.cfg") && p.StartSession("s"));
            Assert.True(p.IsSessionEnabled("s") && p.IsSessionInSnapshotMode("s"));
            // Saving trace outputs leaves s disabled but still listed until it is destroyed.
            Assert.True(p.TriggerSavingTraceOutputs(true));
            Assert.False(p.IsSessionEnabled("s"));
            Assert.Contains("s", p.ListSessions());
            Assert.True(p.DestroySession("s"));
            // Starting a destroyed session and loading a missing file both return false rather
            // than throwing.
            Assert.False(p.StartSession("s"));
            Assert.False(p.LoadSessionConfiguration("x", "/nope.cfg"));
        }

        [Fact]
        public void TraceSettings_KeepsTheTraceLevel_AndRefusesAnUnknownLevel()
        {
            var p = Proxy<TraceSettingsServiceProxy>(typeof(ITraceSettingsService));
            // Level 3 is kept and 9 is refused, and the refused set leaves level 3 in place.
            Assert.True(p.SetServerTraceLevel((TraceLevel)3));
            Assert.False(p.SetServerTraceLevel((TraceLevel)9));
            Assert.Equal((TraceLevel)3, p.GetServerTraceLevel());
        }
    }
}
