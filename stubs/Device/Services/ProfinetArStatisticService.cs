// Stand-in for the controller firmware's AR statistics (Profinet controller): per configured
// station the frames missed last time, in total and the connection count, the stations changed
// since the last ReadChanges, and the missed frames of all stations together. Frames are missed
// through MissFrames; io-1 and io-2 have missed some at power-up.
using System.Collections.Generic;
using System.Linq;
using Evlarel.Io.ProfinetStack.Controller.Services;

namespace DeviceStub
{
    public class ProfinetArStatisticService : IArStatisticService
    {
        private readonly Dictionary<string, ArStatisticValue> values = ProfinetStations.Names.ToDictionary(n => n, n => new ArStatisticValue { StationName = n, ConnectionCount = 1 });
        private readonly List<string> changed = new List<string>();
        private uint global;

        public ProfinetArStatisticService()
        {
            MissFrames("io-1", 3);
            MissFrames("io-2", 5);
        }

        /// <summary>The station missed this many frames.</summary>
        public void MissFrames(string stationName, uint count)
        {
            lock (values)
            {
                var v = values[stationName];
                v.MissedFramesActual = count;
                v.MissedFramesTotal += count;
                values[stationName] = v;
                global += count;
                if (!changed.Contains(stationName)) changed.Add(stationName);
            }
        }

        public ArStatisticValue Read(string stationName)
        {
            lock (values)
                return values.TryGetValue(stationName ?? "", out var v) ? With(v) : new ArStatisticValue { StationName = "" };
        }

        public ArStatisticValue[] ReadChanges()
        {
            lock (values)
            {
                var result = changed.Select(n => With(values[n])).ToArray();
                changed.Clear();
                return result;
            }
        }

        public uint ReadMissedFramesGlobal()
        {
            lock (values) return global;
        }

        public void Reset()
        {
            lock (values)
            {
                foreach (string n in values.Keys.ToArray())
                    values[n] = new ArStatisticValue { StationName = n, ConnectionCount = values[n].ConnectionCount };
                changed.Clear();
                global = 0;
            }
        }

        private ArStatisticValue With(ArStatisticValue v)
        {
            v.MissedFramesGlobal = global;
            return v;
        }
    }
}
