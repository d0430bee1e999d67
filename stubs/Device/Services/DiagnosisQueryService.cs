// Stand-in for the controller firmware's Profinet diagnosis query service: the diagnoses the
// configured stations report (at power-up a short circuit, channel error type 1, on io-2 slot 1
// subslot 1 channel 3), queried by station and place; an unknown station has none.
using System.Collections.Generic;
using System.Linq;
using Evlarel.Io.ProfinetStack.Controller.Services;

namespace DeviceStub
{
    public class DiagnosisQueryService : IDiagnosisQueryService
    {
        /// <summary>The diagnoses present; Data holds the channel error type (little endian, 2 bytes).</summary>
        public readonly List<DiagnosisItem> Items = new List<DiagnosisItem>
        {
            new DiagnosisItem { Source = new DiagnosisSource { NodeId = 0x2001, ArUserId = 2, Slot = 1, Subslot = 1, Channel = 3, StationName = "io-2" },
                Qualifier = (ChannelQualifier)0x800, Data = new byte[] { 1, 0 } },
        };

        /// <summary>The diagnoses of the source's station at its slot and subslot (anywhere in the station when Recursive)
        /// whose qualifier shares a bit with filterSeverity (0: any). The stand-in has one level of diagnosis: filterLevel is not looked at.</summary>
        public DiagnosisItem[] Query(DiagnosisSource source, FilterLevel filterLevel, ChannelQualifier filterSeverity)
        {
            lock (Items)
                return Items.Where(i => i.Source.StationName == source.StationName && (source.Recursive || i.Source.Slot == source.Slot && i.Source.Subslot == source.Subslot)
                    && (filterSeverity == 0 || (i.Qualifier & filterSeverity) != 0)).ToArray();
        }
    }
}
