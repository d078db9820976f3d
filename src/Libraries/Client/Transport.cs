using System;
using System.Collections.Generic;
using Torvonix.MessageBus.Client.messages;
using Torvonix.MessageBus.Messages;
using Torvonix.MessageBus.Monitoring;
using Torvonix.MessageBus.Utils;

namespace Torvonix.MessageBus.Client
{
    /// <summary>
    /// Callback for messages on subscription
    /// </summary>
    /// <param name="subject">Message subject</param>
    /// <param name="message">Message</param>
    public delegate void OnMbMessageCallback(string subject, MbMessage message);

    /// <summary>
    /// Class for connecting with MessageBus Transport
    /// </summary>
    public class Transport : Connection
    {
        private RequestsManager requestsManager;
        internal SubscriptionsList m_simpleSubscriptions;
        internal byte[] transportInfo;
        private MbMonitor monitor;

        /// <summary>
        /// Subscribe to a subject, all messages sent to this subject will
        /// get delivered to this callback.
        /// </summary>
        /// <param name="subject">subject to subscribe</param>
        /// <param name="callback">callback for incoming messages</param>
        public void Subscribe(string subject, OnMbMessageCallback callback)
        {
            m_simpleSubscriptions.Subscribe(subject, callback);
        }

        /// <summary>
        /// Unsubscribes from a given subject, no messages for this subject
        /// will get send to the client
        /// </summary>
        /// <param name="subject">subject to unsubscribe</param>
        public void Unsubscribe(string subject)
        {
            m_simpleSubscriptions.Unsubscribe(subject);
        }

        /// <summary>
        /// Unsubscribes from a given subject and callback as an endpoint,
        /// no messages for this subject and callback will get send to the client
        /// </summary>
        /// <param name="subject">subject to unsubscribe</param>
        /// <param name="callback">code to execute when a message from this subject arrives</param>
        public void Unsubscribe(string subject, OnMbMessageCallback callback)
        {
            m_simpleSubscriptions.Unsubscribe(subject, callback);
        }


        /// <summary>
        /// Represents the id of the transport
        /// created on transport construction
        /// </summary>
        public string Id { get; private set; }
        public Transport(TransportConfig config)
        {
            // Each new Transport overwrites the global reference, so only the most recently
            // constructed instance stays reachable through Util.GlobalTransport.
            Util.GlobalTransport = this;
            m_simpleSubscriptions = new SubscriptionsList();
            Config = config;
            // Fixed for the lifetime of this instance; SendRequest uses it as the ReplySubject, so
            // replies are addressed back to this transport.
            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Sets the security token
        /// </summary>
        /// <param name="token">token to inform the message bus about client security</param>
        public void SetSecurityToken(string token)
        {
            Config.SecurityToken = token;
        }

        /// <summary>
        /// Connects to gateway server
        /// and initialize all resources
        /// Must be called first on the client
        /// configuration to work
        /// </summary>
        public void Start()
        {
            // Set before base.Start() so the reconnect interval is already in place when the
            // connection begins.
            ReconnectInterval = 3;
            base.Start();
            monitor = new MbMonitor(this);
            // Created only here, so SendRequest must not be called before Start.
            requestsManager = new RequestsManager();
        }
        /// <summary>
        /// Publishes a message
        /// </summary>
        /// <param name="subject">subject to deliver the message</param>
        /// <param name="message">message contents</param>
        public void Publish(string subject, string message)
        {
            var msgtosend = new DataMessage { Subject = subject, Data = message };
            PublishMessage(msgtosend);
        }

        /// <summary>
        /// Publishes a bunch of messages for the same subject
        /// </summary>
        /// <param name="subject">subject to deliver the message</param>
        /// <param name="messages"></param>
        public void Publish(string subject, List<string> messages)
        {
            // Each item goes out as its own DataMessage, in list order. An empty list publishes
            // nothing, and a null list throws before anything is sent.
            messages.ForEach(m =>
            {
                var msgtosend = new DataMessage { Subject = subject, Data = m};
                PublishMessage(msgtosend);
            });
        }

        /// <summary>
        /// Publishes a message
        /// </summary>
        /// <param name="subject">subject to deliver the message</param>
        /// <param name="replySubject">subject to send replies</param>
        /// <param name="message">message contents</param>
        public void Publish(string subject, string replySubject, string message)
        {

            var msgtosend = new DataMessage
            {
                Subject = subject,
                Data = message,
                ReplySubject = replySubject
            };
            PublishMessage(msgtosend);
        }

        /// <summary>
        /// Performs a request with a given timeout
        /// </summary>
        /// <param name="subject">Subject to send</param>
        /// <param name="message">Message to send as body</param>
        /// <param name="timeout">Request timeout time</param>
        /// <returns>Return's an MbMessage when answer arrives.</returns>
        public MbMessage SendRequest(string subject, string message, int timeout)
        {
            // The request Id is a fresh GUID with dashes turned into underscores, for example
            // "1f0c-…" becomes "1f0c_…".
            var msgtosend = new DataMessage
            {
                Id = Guid.NewGuid().ToString().Replace("-","_"),
                Subject = subject,
                Data = message,
                ReplySubject = Id,
            };

            return requestsManager.SendRequest(msgtosend, timeout);
        }

        /// <summary>
        /// Replies to a subscription from a subject and given subject
        /// </summary>
        /// <param name="sourceMessage">Message were subscription was made</param>
        /// <param name="replyMessage">Message to be delivered back</param>
        public void Reply(MbMessage sourceMessage, string replyMessage)
        {
            // Only null is rejected; the error goes through OnException and nothing is published.
            // An empty ReplySubject still gets a reply sent to it.
            if (sourceMessage.ReplySubject == null)
            {
                OnException("ReplySubject is null!");
                return;
            }

            // The source message's Id goes out as RequestId so the reply refers to the request it
            // answers.
            var msgtosend = new DataMessage
            {
                Subject = sourceMessage.ReplySubject,
                RequestId = sourceMessage.Id,
                Data = replyMessage
            };

            PublishMessage(msgtosend);
        }
    }
}
