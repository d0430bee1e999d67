// Stand-in for the controller firmware's AR management (Profinet controller): the state of each
// configured station's application relation (2 running, 1 stopped; all running at power-up),
// which StartAr and StopAr change.
using System.Collections.Generic;
using System.Linq;
using Evlarel.Io.ProfinetStack.Controller.Services;

namespace DeviceStub
{
    public class ProfinetArManagementService : IArManagementService
    {
        private readonly Dictionary<string, uint> states = ProfinetStations.Names.ToDictionary(n => n, n => 2u);

        public uint GetArState(string stationName, out uint arState) { return Set(stationName, null, out arState); }

        public uint StartAr(string stationName, out uint arState) { return Set(stationName, 2, out arState); }

        public uint StopAr(string stationName, out uint arState) { return Set(stationName, 1, out arState); }

        private uint Set(string stationName, uint? state, out uint arState)
        {
            lock (states)
            {
                if (!states.ContainsKey(stationName ?? ""))
                {
                    arState = 0;
                    return ProfinetStations.NotConfigured;
                }
                if (state.HasValue) states[stationName] = state.Value;
                arState = states[stationName];
                return 0;
            }
        }
    }
}
