/*
 * Holds one inbound frame: matched subjects, failover flag, message JSON and its parsed form.
 */
using Torvonix.MessageBus.Client.messages;

namespace Torvonix.MessageBus.Messages
{
    public class Envelope
    {
        public string[] MatchedSubjects;
        public bool Failover;
        public string Message;
        public MbMessage DeserializedMessage;
    }

}
