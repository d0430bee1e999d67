// Stand-in for the controller firmware's Profinet text lookup services (1 and 2): English texts
// ("en") for the configured stations and submodules (ProfinetStations), the standard channel
// error types, the process alarm reasons and manufacturer diagnoses; an unknown AR, node, code or
// language gives null.
using System;
using System.Collections.Generic;
using System.Linq;
using Evlarel.Io.ProfinetStack.Controller.Services;

namespace DeviceStub
{
    /// <summary>
    /// Each lookup first requires the language to be exactly "en", and node lookups also require
    /// the node id to be in ProfinetStations.Submodules. The texts are then built from the station,
    /// slot and subslot: node 0x2003 gives "Submodule 2.2" of io-2, and AR user id 2 gives order
    /// number "2000002".
    /// </summary>
    public class TextLookupService : ITextLookupService, ITextLookupService2
    {
        private static readonly Dictionary<ushort, string> ChannelErrors = new Dictionary<ushort, string>
        {
            [1] = "Short circuit", [2] = "Undervoltage", [3] = "Overvoltage", [4] = "Overload", [5] = "Overtemperature", [6] = "Wire break",
            [7] = "Upper limit value exceeded", [8] = "Lower limit value exceeded", [9] = "Error",
        };
        private static readonly Dictionary<ushort, string> AlarmReasons = new Dictionary<ushort, string> { [1] = "Process value above limit", [2] = "Process value below limit" };

        private static bool Known(uint nodeID, string language) { return language == "en" && ProfinetStations.Submodules.Any(s => s.Id == nodeID); }

        public DeviceIdentityInfo GetDeviceIdentityInfo(ushort arUserID, string language)
        {
            if (language != "en" || arUserID < 1 || arUserID > ProfinetStations.Names.Length) return null;
            string station = ProfinetStations.Names[arUserID - 1];
            return new DeviceIdentityInfo { StationName = station, VendorName = "Evlarel", DeviceName = "IO device", OrderNumber = "200000" + arUserID, InfoText = "IO device " + station };
        }

        public NodeIdentityInfo GetNodeIdentityInfo(uint nodeID, string language)
        {
            if (!Known(nodeID, language)) return null;
            ProfinetAddress a = ProfinetStations.Submodules.First(s => s.Id == nodeID).Address;
            return new NodeIdentityInfo { StationName = a.StationName, ModuleName = "Module " + a.Slot, SubmoduleName = "Submodule " + a.Slot + "." + a.Subslot,
                OrderNumber = "3000" + a.Slot, Version = "1.0", InfoText = a.StationName + " slot " + a.Slot + " subslot " + a.Subslot };
        }

        public ChannelErrorTypeInfo GetChannelErrorTypeInfo(uint nodeID, ushort channelErrorType, ushort extChannelErrorType, string language)
        {
            if (!Known(nodeID, language) || !ChannelErrors.TryGetValue(channelErrorType, out string name)) return null;
            return new ChannelErrorTypeInfo { ChannelErrorType = channelErrorType, ExtChannelErrorType = extChannelErrorType, Name = name, Help = "Check the channel: " + name.ToLowerInvariant() };
        }

        public ChannelProcessAlarmReasonInfo GetChannelProcessAlarmReasonInfo(uint nodeID, ushort reason, ushort extReason, string language)
        {
            if (!Known(nodeID, language) || !AlarmReasons.TryGetValue(reason, out string name)) return null;
            return new ChannelProcessAlarmReasonInfo { Reason = reason, ExtReason = extReason, Name = name, Help = "Check the process value" };
        }

        public UsiDiagnosisDetailInformation GetUsiDiagnosisInfo(uint nodeID, UsiDiagnosisInformation usiDiagnosis, string language)
        {
            if (!Known(nodeID, language)) return null;
            return new UsiDiagnosisDetailInformation { Name = "Manufacturer diagnosis 0x" + usiDiagnosis.UserStructureIdentifier.ToString("X4"),
                Help = "See the device's manual", Detail = BitConverter.ToString(usiDiagnosis.Data ?? new byte[0]) };
        }
    }
}
