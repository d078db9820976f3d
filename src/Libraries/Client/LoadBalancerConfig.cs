using Torvonix.MessageBus.Client.Configs;

namespace Torvonix.MessageBus.Client
{
    /// <summary>
    /// Message bus gateway load balancer config
    /// </summary>
    public class LoadBalancerConfig : BaseConfig
    {
        /// <summary>
        /// Gets/Sets security token
        /// used to authenticate the user
        /// to the gateway
        /// </summary>
        public string SecurityToken { get; set; }

        /// <summary>
        /// Gets/Sets the url to be appended
        /// when connecting to the web gateway load balancer
        /// </summary>
        public string UrlSuffix { get; set; }
    }
}
