namespace Torvonix.MessageBus.Client.messages
{
    /// <summary>
    /// Aggregates all the information to
    /// allow transports to reconnect in failover
    /// as if they never disconnected
    /// </summary>
    public class ClientInfo
    {
        public string TransportId;
        public string SecurityToken;
        public string TenantName;
        public string UserName;
        public string Application;
        /// <summary>
        /// Tells a failover reconnect apart from a first connection.
        /// </summary>
        public bool IsFailover;
        public SubscriptionMessage Subscriptions;
    }
}
