using System;
using System.Collections.Generic;
using Torvonix.MessageBus.Client;

// Chat over the message bus: Chat.exe GATEWAY_URL SUBJECT USER
// prints each message on SUBJECT with its sender's user name, and publishes each line typed
class Program
{
    static void Main(string[] args)
    {
        var transport = new Transport(new TransportConfig
        {
            UserName = args[2],
            ApplicationName = "chat",
            GatewaysConfig = new List<GatewayConfig> { new GatewayConfig { InternalAddress = args[0] } },
        });
        transport.Connected += () => Console.WriteLine("connected to " + args[0]);
        transport.Exception += message => Console.WriteLine("error: " + message);
        transport.Start();
        transport.Subscribe(args[1], (subject, message) => Console.WriteLine(message.User + ": " + message.Data));
        string line;
        while ((line = Console.ReadLine()) != null)
            transport.Publish(args[1], line);
        transport.Stop();
    }
}
