namespace Evlarel.System.Rsc.Services
{
    /// <summary>
    /// Implemented by types that request their service proxies from the ServiceManager they are
    /// given.
    /// </summary>
    public interface IServiceConsumer
    {
        /// <summary>
        /// Subscribe to services
        /// </summary>
        void SubscribeServices(ServiceManager serviceManager);
    }
}
