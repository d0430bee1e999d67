// Stand-in for the controller firmware's netload limiter statistics (network interface module):
// per network interface (1 and 2) the figures of its packet and byte limiter since the last reset.
// Load comes in through Count; at power-up both interfaces have carried some.
using System;
using System.Collections.Generic;
using System.Linq;
using Evlarel.Hardware.Nim.Services;

namespace DeviceStub
{
    public class NetloadLimiterStatisticService : INetloadLimiterStatisticService
    {
        /// <summary>The load per second above which a limiter cuts it (packets, bytes).</summary>
        public const uint PacketLimit = 1000, ByteLimit = 1000000;

        private class Counters { public LimiterStatistic Packets, Bytes; public long ResetAt = Environment.TickCount64; }
        private readonly Dictionary<byte, Counters> interfaces = new Dictionary<byte, Counters> { [1] = new Counters(), [2] = new Counters() };

        public NetloadLimiterStatisticService()
        {
            Count(1, 400, 120000);
            Count(1, 1500, 900000);
            Count(2, 80, 20000);
        }

        /// <summary>One second of load on an interface: a load over the limit is cut to it for that second (LimitingDuration in ms).</summary>
        public void Count(byte networkInterfaceId, uint packets, uint bytes)
        {
            lock (interfaces)
            {
                Counters c = interfaces[networkInterfaceId];
                Add(ref c.Packets, packets, PacketLimit);
                Add(ref c.Bytes, bytes, ByteLimit);
            }
        }

        private static void Add(ref LimiterStatistic s, uint load, uint limit)
        {
            s.Peak = Math.Max(s.Peak, load);
            if (load > limit) { s.LimitingEventCount++; s.LimitingDuration += 1000; load = limit; }
            s.MovingAverage = (s.MovingAverage * 3 + load) / 4;
            s.MovingAverageMax = Math.Max(s.MovingAverageMax, s.MovingAverage);
        }

        public NetloadLimiterStatisticResult GetStatistic(byte networkInterfaceId)
        {
            lock (interfaces)
            {
                if (!interfaces.TryGetValue(networkInterfaceId, out Counters c))
                    return new NetloadLimiterStatisticResult { ErrorCode = NetloadLimiterErrorCode.UnknownNetworkInterface, NetworkInterfaceId = networkInterfaceId };
                return new NetloadLimiterStatisticResult { NetworkInterfaceId = networkInterfaceId, PacketLimiterStatistic = c.Packets, ByteLimiterStatistic = c.Bytes,
                    DurationSinceLastReset = (ulong)(Environment.TickCount64 - c.ResetAt) };
            }
        }

        public NetloadLimiterStatisticResult[] GetStatistics(byte[] networkInterfaceIds)
        {
            return networkInterfaceIds.Select(GetStatistic).ToArray();
        }

        public NetloadLimiterErrorCode ResetStatistic(byte networkInterfaceId)
        {
            lock (interfaces)
            {
                if (!interfaces.ContainsKey(networkInterfaceId)) return NetloadLimiterErrorCode.UnknownNetworkInterface;
                interfaces[networkInterfaceId] = new Counters();
                return NetloadLimiterErrorCode.None;
            }
        }
    }
}
