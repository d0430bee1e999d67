/*
 * An IEC structure holding one limiter's figures: moving averages, peak, limiting duration and
 * event count.
 */
namespace Evlarel.Iec.Hardware.Internal
{
    using global::System;
    using Iec61131.Engineering.Prototypes.Common;
    using Iec61131.Engineering.Prototypes.Types;
    using Iec61131.Engineering.Prototypes.Variables;

    /// <summary>
    /// Each DataType attribute names the IEC type that the C# field maps to.
    /// </summary>
    [Structure]
    public struct LIMITER_STATISTIC
    {
        #region Structure-Members

        [DataType("UDINT")]
        public UInt32 MOVING_AVERAGE;

        [DataType("UDINT")]
        public UInt32 MOVING_AVERAGE_MAX;

        [DataType("UDINT")]
        public UInt32 PEAK;

        [DataType("ULINT")]
        public UInt64 LIMITING_DURATION;

        [DataType("UDINT")]
        public UInt32 LIMITING_EVENT_COUNT;

        #endregion
    }
}
