using Eclr;
using Eclr.Pcos;

namespace Evlarel.System.Rsc.Services
{
    /// <summary>
    /// Implements the FB based consumer for services. Derive your consumer from this class to call services
    /// asynchronously.
    /// </summary>
    public abstract class AsyncServiceConsumerBase : ServiceFB, IServiceConsumer, IDcgFixedTypeLayout
    {
        #region Abstract members

        /// <summary>
        /// Implement this method by subscribing to all the services you're going to call in <see cref="ExecuteAsync"/>
        /// </summary>
        /// <param name="serviceManager">The service manager to subscribe the service at</param>
        public abstract void SubscribeServices(ServiceManager serviceManager);

        /// <summary>
        /// Implement your service here
        /// </summary>
        public abstract void ExecuteAsync();

        #endregion

        /// <summary>
        /// Sealed so every derived block gets the same order: services are subscribed on the
        /// singleton manager before ExecuteAsync runs, so ExecuteAsync can rely on its proxies
        /// having been requested.
        /// </summary>
        public sealed override void __cb()
        {
            SubscribeServices(ServiceManager.Instance);
            ExecuteAsync();
        }
    }
}
