/*
 * The output structure of the statistic function block, with the queried interface, separate
 * statistics for the packet and byte limiters, and the time since the last reset.
 */
namespace Evlarel.Iec.Hardware.Internal
{
    using global::System;
    using Iec61131.Engineering.Prototypes.Common;
    using Iec61131.Engineering.Prototypes.Variables;
    using Iec61131.Engineering.Prototypes.Types;

    [Structure]
    public struct NETLOAD_LIMITER_STATISTIC_RESULT
    {
        #region Structure-Members

        /// <summary>
        /// Filled from the service result, not copied from the block's input.
        /// </summary>
        [DataType("BYTE")]
        public byte NETWORK_INTERFACE_ID;

        [DataType("LIMITER_STATISTIC")]
        public LIMITER_STATISTIC PACKET_LIMITER;

        [DataType("LIMITER_STATISTIC")]
        public LIMITER_STATISTIC BYTE_LIMITER;

        [DataType("ULINT")]
        public UInt64 DURATION_SINCE_LAST_RESET;

        #endregion
    }
}
