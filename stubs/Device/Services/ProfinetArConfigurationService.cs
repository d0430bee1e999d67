// Stand-in for the controller firmware's AR configuration (Profinet controller): each configured
// station's AR (user id = place in the configuration plus one) and the differences between its
// configured and its real modules; io-2 (AR 2) has two modules that differ.
using System.Linq;
using Evlarel.Io.ProfinetStack.Controller.Services;

namespace DeviceStub
{
    public class ProfinetArConfigurationService : IArConfigurationService
    {
        private readonly ModuleDifference[] io2 =
        {
            new ModuleDifference { Slot = 1, IdentNumber = 0x11, State = 2, SubmoduleDifferences = new[] { new SubmoduleDifference { NodeID = 0x2001, Subslot = 1, IdentNumber = 0x101, State = 2 } } },
            new ModuleDifference { Slot = 2, IdentNumber = 0x22, State = 1, SubmoduleDifferences = new[]
            {
                new SubmoduleDifference { NodeID = 0x2002, Subslot = 1, IdentNumber = 0x201, State = 1 },
                new SubmoduleDifference { NodeID = 0x2003, Subslot = 2, IdentNumber = 0x202, State = 1 },
            } },
        };

        public ArConfiguration GetConfiguration(ushort arUserId)
        {
            return new ArConfiguration { ARUserID = arUserId, StationName = arUserId >= 1 && arUserId <= ProfinetStations.Names.Length ? ProfinetStations.Names[arUserId - 1] : "" };
        }

        public ArConfiguration[] GetConfigurations(ushort[] arUserIds) { return arUserIds.Select(GetConfiguration).ToArray(); }

        public ArDifference GetDifference(ushort arUserId)
        {
            return new ArDifference { ARUserID = arUserId, APIDifferences = arUserId == 2 ? new[] { new ApiDifference { ID = 0, ModuleDifferences = io2 } } : new ApiDifference[0] };
        }

        public ArDifference[] GetDifferences(ushort[] arUserIds) { return arUserIds.Select(GetDifference).ToArray(); }
    }
}
