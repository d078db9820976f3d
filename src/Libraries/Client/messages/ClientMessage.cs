namespace Torvonix.MessageBus.Client.messages
{
    /// <summary>
    /// Base class for all client messages
    /// </summary>
    public class ClientMessage
    {
        /// <summary>
        /// Message id, used to refer to another message
        /// </summary>
        public string Id;

        /// <summary>
        /// Type of client message
        /// </summary>
        public ClientMessageType Type;
    }

    /// <summary>
    /// Client message for subscriptions
    /// </summary>
    public class SubscriptionMessage : ClientMessage
    {
        public string[] Subscriptions;

        public SubscriptionMessage()
        {
            // Each subtype sets its Type in the constructor, so the Type always matches the class
            // that was created.
            Type = ClientMessageType.Subscription;
        }
    }

    /// <summary>
    /// Client message for data
    /// </summary>
    public class DataMessage : ClientMessage
    {
        public string Subject;
        public string ReplySubject;
        /// <summary>
        /// RequestId is set only by Reply and ReplySubject by requests; both stay null on a plain
        /// Publish.
        /// </summary>
        public string RequestId;
        public string Data;

        public DataMessage()
        {
            Type = ClientMessageType.Data;
        }
    }
}
