/*
 * Declares the netload limiter settings, state and statistics services, each addressing a network
 * interface by a byte. Limiter calls return a NetloadLimiterErrorCode and hand settings and state
 * back through out parameters; statistics instead carry the code inside each
 * NetloadLimiterStatisticResult beside the interface id, so a GetStatistics array can mix good and
 * failed entries.
 */
namespace Evlarel.Hardware.Nim.Services
{
	public interface INetloadLimiterService
	{
		NetloadLimiterErrorCode GetSettings(byte networkInterface, out NetloadLimiterSettings settings);
		NetloadLimiterErrorCode SetSettings(byte networkInterface, NetloadLimiterSettings settings);
		NetloadLimiterErrorCode SetByteLimit(byte networkInterface, uint limit);
		NetloadLimiterErrorCode SetPacketLimit(byte networkInterface, ushort limit);
		NetloadLimiterErrorCode EnableByteLimiter(byte networkInterface);
		NetloadLimiterErrorCode DisableByteLimiter(byte networkInterface);
		NetloadLimiterErrorCode EnablePacketLimiter(byte networkInterface);
		NetloadLimiterErrorCode DisablePacketLimiter(byte networkInterface);
		NetloadLimiterErrorCode GetState(byte networkInterface, out NetloadLimiterState state);
	}

	public interface INetloadLimiterStatisticService
	{
		NetloadLimiterStatisticResult GetStatistic(byte networkInterfaceId);
		NetloadLimiterStatisticResult[] GetStatistics(byte[] networkInterfaceIds);
		NetloadLimiterErrorCode ResetStatistic(byte networkInterfaceId);
	}

	/// <summary>Evlarel.Iec.Hardware's Internal.ErrorCode takes these by value.</summary>
	public enum NetloadLimiterErrorCode
	{
		None = 0,
		UnknownNetworkInterface = 1,
		OutOfRange = 2,
		NotSupported = 3
	}

	/// <summary>
	/// Kept twice in NetloadLimiterStatisticResult, once for packets and once for bytes.
	/// </summary>
	public struct LimiterStatistic
	{
		public uint MovingAverage;
		public uint MovingAverageMax;
		public uint Peak;
		public ulong LimitingDuration;
		public uint LimitingEventCount;
	}

	public struct NetloadLimiterStatisticResult
	{
		public NetloadLimiterErrorCode ErrorCode;
		public byte NetworkInterfaceId;
		public LimiterStatistic PacketLimiterStatistic;
		public LimiterStatistic ByteLimiterStatistic;
		public ulong DurationSinceLastReset;
	}

	/// <summary>
	/// ByteLimit is a uint and PacketLimit a ushort, the same types SetByteLimit and SetPacketLimit
	/// take.
	/// </summary>
	public struct NetloadLimiterSettings
	{
		public bool ByteLimiterEnabled;
		public uint ByteLimit;
		public bool PacketLimiterEnabled;
		public ushort PacketLimit;
	}

	/// <summary>
	/// Separate from the enabled flags in NetloadLimiterSettings; GetState fills it.
	/// </summary>
	public struct NetloadLimiterState
	{
		public bool ByteLimiterActive;
		public bool PacketLimiterActive;
	}
}
