using Ade.CommonRemoting.Services;
using Eclr;

namespace Evlarel.System.Rsc.Services
{
    /// <summary>
    /// Synchronous counterpart of AsyncServiceConsumerBase: derived classes only subscribe services
    /// and call them directly.
    /// </summary>
    public abstract class ServiceConsumerBase : IServiceConsumer, IDcgFixedTypeLayout
    {
        #region Abstract members

        /// <summary>
        /// Implement this method by subscribing to all the services you're going to call
        /// </summary>
        /// <param name="serviceManager">The service manager to subscribe the service at</param>
        public abstract void SubscribeServices(ServiceManager serviceManager);

        #endregion
    }
}
