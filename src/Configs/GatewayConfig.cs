namespace Torvonix.MessageBus.Client
{
    /// <summary>
    /// Configures the Gateway to which the Transport will be connected.
    /// </summary>
    public class GatewayConfig : Configs.BaseConfig
    {
        /// <summary>Gets or sets internal address.</summary>
        public string InternalAddress { get; set; }
        /// <summary>Gets or sets external address</summary>
        public string ExternalAddress { get; set; }
    }

}
