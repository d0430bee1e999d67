// Stand-in for the controller firmware's Profinet controller: its configuration of Profinet
// devices (stations, their AR user ids and the ids of their submodules), shared by the
// Profinet services beside this file.
using Evlarel.Io.ProfinetStack.Controller.Services;

namespace DeviceStub
{
    internal static class ProfinetStations
    {
        /// <summary>The configured stations; a station's AR user id is its place here plus one.</summary>
        public static readonly string[] Names = { "io-1", "io-2", "io-3" };

        /// <summary>The ids of the configured submodules and their addresses.</summary>
        public static readonly (uint Id, ProfinetAddress Address)[] Submodules =
        {
            (0x1001, Address("io-1", 1, 1)), (0x1002, Address("io-1", 2, 1)),
            (0x2001, Address("io-2", 1, 1)), (0x2002, Address("io-2", 2, 1)), (0x2003, Address("io-2", 2, 2)),
            (0x3001, Address("io-3", 1, 1)),
        };

        /// <summary>Status of a call naming a station, an address or an id that is not configured.</summary>
        public const uint NotConfigured = 0xC0000001;

        private static ProfinetAddress Address(string station, ushort slot, ushort subslot)
        {
            return new ProfinetAddress { StationName = station, Instance = 1, Device = 0x0100, Vendor = 0x0100, Api = 0, Slot = slot, Subslot = subslot };
        }
    }
}
