// Stand-in for the controller firmware's redundancy service: the controller's redundancy role
// (0 single, 1 primary, 2 backup; single at power-up), which SwitchOver swaps between primary and
// backup, and whether the real-time clock follows the partner. Another role gives UnknownType.
using Evlarel.Services.Redundancy.Services;

namespace DeviceStub
{
    public class RedundancyService : IRedundancyService
    {
        public const RedundancyType Single = 0, Primary = (RedundancyType)1, Backup = (RedundancyType)2;
        public const ErrorCode UnknownType = (ErrorCode)1, NotRedundant = (ErrorCode)2;
        public RedundancyType Type;
        public bool SynchronizeRtc;

        RedundancyType IRedundancyService.GetType() { lock (this) return Type; }

        public ErrorCode SetType(RedundancyType value)
        {
            if (value > Backup) return UnknownType;
            lock (this) Type = value;
            return ErrorCode.None;
        }

        public ErrorCode SwitchOver()
        {
            lock (this)
            {
                if (Type == Single) return NotRedundant;
                Type = Type == Primary ? Backup : Primary;
                return ErrorCode.None;
            }
        }

        public bool GetSynchronizeRtcEnable() { lock (this) return SynchronizeRtc; }

        public ErrorCode SetSynchronizeRtcEnable(bool value)
        {
            lock (this) SynchronizeRtc = value;
            return ErrorCode.None;
        }
    }
}
