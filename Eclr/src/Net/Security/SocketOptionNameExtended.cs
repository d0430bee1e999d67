namespace Eclr.Net.Security
{
    [Managed]
    public enum SocketOptionNameExtended
    {
        // see 'timeout User Option for Connection Oriented Sockets' in RFC5482
        UserTimeout = 100,

        /// <summary>
        /// These share the native option-name space with SocketOptionName, because the level is
        /// never passed.
        /// </summary>
        KeepAliveIdleTime = 101,
        KeepAliveProbeInterval = 102,
        KeepAliveProbeCount = 103
    }
}
