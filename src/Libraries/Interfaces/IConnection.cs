/*
 * Declares an internal contract for connections that raise a message event to their listeners.
 */
using System;
using Torvonix.MessageBus.Messages;

namespace Torvonix.MessageBus.Interfaces
{
    internal interface IConnection
    {
        event EventHandler<MbMessageEventArgs> MbMessageEvent;
    }
}
