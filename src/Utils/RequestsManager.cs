/*
 * Turns publish-and-reply into a blocking call. The constructor subscribes to the global
 * transport's own Id, and a reply whose RequestId matches a pending request is stored before the
 * thread waiting on that request object is pulsed. SendRequest registers the request with a null
 * reply, publishes it, waits up to the timeout in milliseconds, then removes both entries and
 * returns the stored reply, which stays null if none arrived.
 */
using Torvonix.MessageBus.Client;
using Torvonix.MessageBus.Client.messages;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Torvonix.MessageBus.Utils
{
    internal class RequestsManager
    {
        private object _lock = new object();
        Dictionary<string, DataMessage> _requests = new Dictionary<string, DataMessage>();
        Dictionary<string, Torvonix.MessageBus.Messages.MbMessage> _replies = new Dictionary<string, Torvonix.MessageBus.Messages.MbMessage>();
        public RequestsManager()
        {
            Util.GlobalTransport.Subscribe(Util.GlobalTransport.Id, (subject, reply) =>
            {
                lock (_lock)
                {
                    if (this._requests.ContainsKey(reply.RequestId))
                    {
                        this._replies[reply.RequestId] = reply;
                        DataMessage message = _requests[reply.RequestId];
                        lock (message)
                        {
                            Monitor.Pulse(message);
                        }
                    }
                }
            });
        }
        public Torvonix.MessageBus.Messages.MbMessage SendRequest(DataMessage request, int timeout)
        {
            // Creating the request
            lock (this._lock)
            {
                this._requests.Add(request.Id, request);
                this._replies.Add(request.Id, null);
            }

            // Waiting for reply
            lock (request)
            {
                // Publishing while holding the request's monitor means the reply handler's Pulse
                // cannot run until Wait releases it, so a fast reply is not missed.
                Util.GlobalTransport.PublishMessage(request);
                Monitor.Wait(request, timeout);
            }
            
            lock(this._lock)
            {
                var result = this._replies[request.Id];
                this._replies.Remove(request.Id);
                this._requests.Remove(request.Id);
                
                return result;
            }
        }
    }
}
