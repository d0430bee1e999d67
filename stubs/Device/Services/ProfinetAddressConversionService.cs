// Stand-in for the controller firmware's address conversion (Profinet controller): the id of a
// configured submodule from its address and back; anything else is not configured.
using System.Linq;
using Evlarel.Io.ProfinetStack.Controller.Services;

namespace DeviceStub
{
    public class ProfinetAddressConversionService : IAddressConversionService
    {
        public uint AddressToId(ProfinetAddress address, out uint id)
        {
            var found = ProfinetStations.Submodules.Where(s => s.Address.Equals(address)).ToArray();
            id = found.Length > 0 ? found[0].Id : 0;
            return found.Length > 0 ? 0 : ProfinetStations.NotConfigured;
        }

        public uint IdToAddress(uint id, out ProfinetAddress address)
        {
            var found = ProfinetStations.Submodules.Where(s => s.Id == id).ToArray();
            address = found.Length > 0 ? found[0].Address : new ProfinetAddress { StationName = "" };
            return found.Length > 0 ? 0 : ProfinetStations.NotConfigured;
        }
    }
}
