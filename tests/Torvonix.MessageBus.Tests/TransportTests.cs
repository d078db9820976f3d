/*
 * Checks Transport behaviour that needs no gateway: the settings Start checks, what Subscribe
 * reports through the Exception event, and the round trip of Util's small strings. The assembly
 * attribute stops parallel runs for every test class here, including the ones that start stub
 * processes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Torvonix.MessageBus.Client;
using Torvonix.MessageBus.Utils;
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
            // UseLoadBalancing without a LoadBalancerConfig fails on Start, even with no gateway
            // list given.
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
            // The transport is never started, so Subscribe checks the subject and finds duplicates
            // on its own. "a..b" fails, the first "a.b" passes, and only the repeat is reported.
            transport.Subscribe("a..b", callback);
            transport.Subscribe("a.b", callback);
            transport.Subscribe("a.b", callback);
            Assert.Equal(new[] { "Subject a..b is invalid!", "Subject a.b is already subscribed!" }, errors);
        }

        [Fact]
        public void ReadsBackTheSmallStringsItWrites()
        {
            var stream = new MemoryStream();
            var text = new string('x', 100);
            Util.WriteSmallStringToBuffer(text, ref stream);
            // A null string is written too, and the asserts below expect it to be read back as
            // null, after the 100-character string.
            Util.WriteSmallStringToBuffer(null, ref stream);
            stream.Position = 0;
            Assert.Equal(text, Util.ReadSmallStringFromBuffer(ref stream));
            Assert.Null(Util.ReadSmallStringFromBuffer(ref stream));
        }
    }
}
