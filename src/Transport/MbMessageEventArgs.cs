/*
 * Packages a received message with the subscription patterns it matched, for MbMessageEvent
 * handlers such as SubscriptionsList.
 */
using System;

namespace Torvonix.MessageBus.Messages
{
    public class MbMessageEventArgs : EventArgs
    {
        public string[] MatchedSubjects = null;
        public MbMessage Message = null;
        public MbMessageEventArgs(MbMessage message, string[] matchedSubjects)
        {
            Message = message;
            MatchedSubjects = matchedSubjects;
        }
    }
}
