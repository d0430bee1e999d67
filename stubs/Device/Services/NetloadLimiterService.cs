// Stand-in for the controller firmware's netload limiter (network interface module): per network
// interface (1 and 2) the settings of its byte and packet limiter, both on at power-up with the
// limits NetloadLimiterStatisticService counts against; a limiter switched on is active.
using System.Collections.Generic;
using Evlarel.Hardware.Nim.Services;

namespace DeviceStub
{
    public class NetloadLimiterService : INetloadLimiterService
    {
        private static readonly NetloadLimiterSettings PowerUp = new NetloadLimiterSettings { ByteLimiterEnabled = true, ByteLimit = NetloadLimiterStatisticService.ByteLimit,
            PacketLimiterEnabled = true, PacketLimit = (ushort)NetloadLimiterStatisticService.PacketLimit };
        private readonly Dictionary<byte, NetloadLimiterSettings> interfaces = new Dictionary<byte, NetloadLimiterSettings> { [1] = PowerUp, [2] = PowerUp };

        private delegate void Change(ref NetloadLimiterSettings s);

        private NetloadLimiterErrorCode Set(byte networkInterface, Change change)
        {
            lock (interfaces)
            {
                if (!interfaces.TryGetValue(networkInterface, out NetloadLimiterSettings s)) return NetloadLimiterErrorCode.UnknownNetworkInterface;
                change(ref s);
                interfaces[networkInterface] = s;
                return NetloadLimiterErrorCode.None;
            }
        }

        public NetloadLimiterErrorCode GetSettings(byte networkInterface, out NetloadLimiterSettings settings)
        {
            lock (interfaces)
                return interfaces.TryGetValue(networkInterface, out settings) ? NetloadLimiterErrorCode.None : NetloadLimiterErrorCode.UnknownNetworkInterface;
        }

        public NetloadLimiterErrorCode SetSettings(byte networkInterface, NetloadLimiterSettings settings) { return Set(networkInterface, (ref NetloadLimiterSettings s) => s = settings); }
        public NetloadLimiterErrorCode SetByteLimit(byte networkInterface, uint limit) { return Set(networkInterface, (ref NetloadLimiterSettings s) => s.ByteLimit = limit); }
        public NetloadLimiterErrorCode SetPacketLimit(byte networkInterface, ushort limit) { return Set(networkInterface, (ref NetloadLimiterSettings s) => s.PacketLimit = limit); }
        public NetloadLimiterErrorCode EnableByteLimiter(byte networkInterface) { return Set(networkInterface, (ref NetloadLimiterSettings s) => s.ByteLimiterEnabled = true); }
        public NetloadLimiterErrorCode DisableByteLimiter(byte networkInterface) { return Set(networkInterface, (ref NetloadLimiterSettings s) => s.ByteLimiterEnabled = false); }
        public NetloadLimiterErrorCode EnablePacketLimiter(byte networkInterface) { return Set(networkInterface, (ref NetloadLimiterSettings s) => s.PacketLimiterEnabled = true); }
        public NetloadLimiterErrorCode DisablePacketLimiter(byte networkInterface) { return Set(networkInterface, (ref NetloadLimiterSettings s) => s.PacketLimiterEnabled = false); }

        public NetloadLimiterErrorCode GetState(byte networkInterface, out NetloadLimiterState state)
        {
            NetloadLimiterErrorCode error = GetSettings(networkInterface, out NetloadLimiterSettings s);
            state = new NetloadLimiterState { ByteLimiterActive = s.ByteLimiterEnabled, PacketLimiterActive = s.PacketLimiterEnabled };
            return error;
        }
    }
}
