namespace Torvonix.MessageBus.Client.Configs
{
    /// <summary>
    /// Basic configurations for gateway connection
    /// </summary>
    public class BaseConfig
    {
        /// <summary>
        /// Gets/Sets if SSL is supposed to be enabled
        /// </summary>
        public bool EnableSsl { get; set; }

        /// <summary>
        /// Gets/Sets the address to be connected
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Gets/Sets the port to be connected
        /// </summary>
        public int Port { get; set; }
    }
}
