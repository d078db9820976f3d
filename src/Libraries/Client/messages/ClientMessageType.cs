namespace Torvonix.MessageBus.Client.messages
{
    /// <summary>
    /// Possible message types on the client
    /// </summary>
    public enum ClientMessageType
    {
        /// <summary>
        /// subscription message
        /// </summary>
        Subscription = 1,

        /// <summary>
        /// data message Publish/Reply
        /// </summary>
        Data = 2,
    }
}
