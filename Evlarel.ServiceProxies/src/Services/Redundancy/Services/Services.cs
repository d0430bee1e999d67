/*
 * Reads and sets the redundancy type and the SynchronizeRtcEnable flag and requests a switchover,
 * with byte-sized error codes.
 */
namespace Evlarel.Services.Redundancy.Services
{
	public interface IRedundancyService
	{
		RedundancyType GetType();
		ErrorCode SetType(RedundancyType value);
		ErrorCode SwitchOver();
		bool GetSynchronizeRtcEnable();
		ErrorCode SetSynchronizeRtcEnable(bool value);
	}

	public enum RedundancyType : byte { }

	public enum ErrorCode : byte { None }
}
