using Torvonix.MessageBus.Client;
using Torvonix.MessageBus.Messages;
using Newtonsoft.Json;
using System.Dynamic;
using Torvonix.MessageBus.Utils;
using System;

namespace Torvonix.MessageBus.Monitoring
{
    /// <summary>
    /// Answers broadcast requests with a fixed description of this transport: its id, application,
    /// tenant and user name, serialized as JSON.
    /// </summary>
    public class MbMonitor
    {
        /// <summary>
        /// Starting subject to register a new transport
        /// </summary>
        public const string TransportStartSubject = "_TORVONIX.MESSAGEBUS.TRANSPORT.START";
        /// <summary>
        /// Stopping subject to register a transport terminating
        /// </summary>
        public const string TransportStopSubject = "_TORVONIX.MESSAGEBUS.TRANSPORT.STOP";
        /// <summary>
        /// Broadcast subject
        /// </summary>
        public const string BroadcastSubject = "_TORVONIX.MESSAGEBUS.BROADCAST";

        /// <summary>
        /// Detects if a subject is a monitoring subject
        /// </summary>
        /// <param name="subject"></param>
        /// <returns></returns>
        public bool IsMonitoring(string subject)
        {
            // Only the broadcast subject counts as monitoring. The start and stop subjects return
            // false here.
            if (BroadcastSubject.Equals(subject))
                return true;
            return false;
        }

        /// <summary>
        /// Filled once in the constructor, so every reply carries the values read at construction
        /// time.
        /// </summary>
        private dynamic jsonObject = new ExpandoObject();
        private Transport transport;

        /// <summary>
        /// Initializes a new monitoring instance
        /// </summary>
        /// <param name="transport">The transport associated to the instance</param>
        internal MbMonitor(Transport transport)
        {
            this.transport = transport;
            jsonObject.TransportId = transport.Id;
            jsonObject.Application = transport.Config.ApplicationName;
            jsonObject.TenantName = transport.Config.TenantName;
            jsonObject.UserName = transport.Config.UserName;
            OnMbMessageCallback monitoringMessage = new OnMbMessageCallback(OnMonitoringMessage);
            //Subscribe to broadcast messege
            transport.Subscribe(BroadcastSubject, monitoringMessage);
        }

        /// <summary>
        /// When a Broadcast invoke Handle
        /// </summary>
        /// <param name="subject">The subject</param>
        /// <param name="message">The message delivered to the client</param>
        internal void OnMonitoringMessage(string subject, MbMessage message)
        {
            // Broadcasts without a reply subject are ignored, since there is nowhere to send the
            // answer.
            if (message.ReplySubject != null)
            {
                //Call the Serialization 
                transport.Reply(message, JsonConvert.SerializeObject(this.jsonObject));
            }
        }
    }
}
