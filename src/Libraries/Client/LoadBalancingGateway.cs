namespace Torvonix.MessageBus.Client
{
    /// <summary>
    /// object describing the load balancing server
    /// </summary>
    public class LoadBalancingGateway
    {
        /// <summary>
        /// Name of the machine were this load balancing gateway is running
        /// </summary>
        public string MachineName { get; set; }

        /// <summary>
        /// Gets/Sets load balancing gateway id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets/Sets load balancing gateway host
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Gets/Sets load balancing gateway port
        /// </summary>
        public int Port { get; set; }


        /// <summary>
        /// Gets/Sets the address for this specific gateway on local network
        /// if you define a internalAddress for this gateway, the host will
        /// ignored and the generated url will be ws/wss://myInternalAddress:port. 
        /// Meaning the transport component will connect to a private ip network.
        /// </summary>
        public string InternalAddress { get; set; }

        /// <summary>
        /// Gets/Sets the address for this specific gateway on external network
        /// if you define a externalAddress for this gateway, the host will
        /// ignored and the generated url will be ws/wss://myExternalAddress:port. 
        /// Meaning the transport component will connect to a public ip network.
        /// Remarks: The transport has to be configured to use gateway external address,
        /// otherwise it will connect to host address.
        /// </summary>
        public string ExternalAddress { get; set; }
    }
}
