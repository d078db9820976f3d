using System;
using System.Collections.Generic;
using Torvonix.MessageBus.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvonix.MessageBus.Tests
{
    // Tests that need no gateway
    public class TransportTests
    {
        [Fact]
        public void StartNeedsGatewaysOrALoadBalancer()
        {
            var error = Assert.Throws<Exception>(() => new Transport(new TransportConfig { GatewaysConfig = new List<GatewayConfig>() }).Start());
            Assert.Contains("GatewaysConfig cannot be null or empty", error.Message);
            error = Assert.Throws<Exception>(() => new Transport(new TransportConfig { UseLoadBalancing = true }).Start());
            Assert.Contains("LoadBalancerConfig cannot be null", error.Message);
        }

        [Fact]
        public void SubscribeRaisesExceptionForAnInvalidSubjectAndATwiceSubscribedCallback()
        {
            var transport = new Transport(new TransportConfig());
            var errors = new List<string>();
            transport.Exception += errors.Add;
            OnMbMessageCallback callback = (subject, message) => { };
            transport.Subscribe("a..b", callback);
            transport.Subscribe("a.b", callback);
            transport.Subscribe("a.b", callback);
            Assert.Equal(new[] { "Subject a..b is invalid!", "Subject a.b is already subscribed!" }, errors);
        }
    }
}
