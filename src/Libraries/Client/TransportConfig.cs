using System.Collections.Generic;

namespace Torvonix.MessageBus.Client
{
    /// <summary>
    /// Describes a message bus client configuration
    /// </summary>
    public class TransportConfig
    {
        /// <summary>
        /// Gets/Sets application name
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Gets/Sets tenant name for the client
        /// </summary>
        public string TenantName { get; set; }

        /// <summary>
        /// Gets/Sets user name for the client
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets/Sets if the transport is supposed to use
        /// a load balancing gateway to dynamically get gateway conection info
        /// </summary>
        public bool UseLoadBalancing { get; set; }

        /// <summary>
        /// Gets/Sets security tocken
        /// </summary>
        public string SecurityToken { get; set; }

        /// <summary>
        /// Gets/Sets list of servers the message bus will connect to
        /// </summary>
        public List<GatewayConfig> GatewaysConfig { get; set; }

        /// <summary>
        /// Gets/Sets Load balancing gateway config
        /// </summary>
        public LoadBalancerConfig LoadBalancerConfig { get; set; }

        /// <summary>
        /// Gets/Sets if the transport should connect to gateway on public network
        /// </summary>
        public bool UseGatewayExternalAddress { get; set; }
    }

}
