/*
 * Runs a Transport end to end against the gateway stub process that Stub starts, a fresh process
 * for each test. Each test builds its settings with Config and connects through Start, which polls
 * IsConnected with Until. It then checks what reaches the transport's callbacks, events and
 * requests, or what the stub printed about the connections it opened and closed, read through
 * Stub.Expect. A failover is started from the stub's side with Stub.Failover, and the transport's
 * answer to it is judged from the stub's next open and close lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torvonix.MessageBus.Client;
using Torvonix.MessageBus.Messages;
using Torvonix.MessageBus.Monitoring;
using Xunit;

namespace Torvonix.MessageBus.Tests
{
    // The jobs of the library, each through a Transport connected to the gateway stand-in
    public class GatewayTests
    {
        /// <summary>
        /// The user, application and tenant set here are the values that later tests look for in
        /// the stub's log lines and in delivered messages. With no ports the gateway list is empty
        /// but not null, so a test can still Add to it.
        /// </summary>
        static TransportConfig Config(params int[] gateways)
        {
            return new TransportConfig
            {
                UserName = "alice",
                ApplicationName = "tests",
                TenantName = "acme",
                GatewaysConfig = gateways.Select(port => new GatewayConfig { Address = "127.0.0.1", Port = port }).ToList(),
            };
        }

        /// <summary>
        /// Start may return before the connection is up, so this waits until the transport reports
        /// it, failing the test after about 20 seconds.
        /// </summary>
        static Transport Start(TransportConfig config)
        {
            var transport = new Transport(config);
            transport.Start();
            Until(() => transport.IsConnected);
            return transport;
        }

        static void Until(Func<bool> condition)
        {
            // Polls every 100 ms, 200 times at most, which is about 20 s. The assert checks once
            // more, so a condition that turns true only at the last check still passes.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        static T Take<T>(BlockingCollection<T> received)
        {
            T item;
            // A timeout of 10 s turns a message that never comes into a test failure instead of a
            // test that hangs.
            Assert.True(received.TryTake(out item, 10000), "nothing arrived");
            return item;
        }

        [Fact]
        public void ConnectsToTheExternalAddressWhenAsked()
        {
            using (var stub = new Stub(1))
            {
                var config = Config();
                config.UseGatewayExternalAddress = true;
                // The internal address points to port 1 and only the external address points to
                // the stub. The stub's "open" line for its own port therefore shows that the
                // transport took the external address, and the same line carries the session's
                // user, application and tenant.
                config.GatewaysConfig.Add(new GatewayConfig { InternalAddress = "ws://127.0.0.1:1", ExternalAddress = "ws://127.0.0.1:" + stub.Gateways[0] });
                var transport = new Transport(config);
                int connected = 0;
                transport.Connected += () => connected++;
                transport.Start();
                // Requiring connected == 1 also checks that Connected was raised once by this
                // time, not just that IsConnected became true.
                Until(() => transport.IsConnected && connected == 1);
                stub.Expect("open gateway=" + stub.Gateways[0], "user=alice application=tests tenant=acme");
                transport.Stop();
            }
        }

        [Fact]
        public void ConnectsThroughTheLoadBalancer()
        {
            using (var stub = new Stub(2))
            {
                var config = Config();
                config.UseLoadBalancing = true;
                // The gateway list is empty, so the transport can learn a gateway only from the
                // balancer. The stub answers any path that ends in /api/gateways. With no
                // connections yet, both gateways tie, and the stable OrderBy gives the first port,
                // which is why Gateways[0] is expected.
                config.LoadBalancerConfig = new LoadBalancerConfig { Address = "127.0.0.1", Port = stub.Balancer, UrlSuffix = "bus" };
                var transport = Start(config);
                stub.Expect("open gateway=" + stub.Gateways[0]);
                transport.Stop();
            }
        }

        [Fact]
        public void PublishesInEachFormWithTheSendersSession()
        {
            using (var stub = new Stub(1))
            {
                var transport = Start(Config(stub.Gateways));
                var received = new BlockingCollection<MbMessage>();
                transport.Subscribe("chat.room", (subject, message) => received.Add(message));
                transport.Publish("chat.room", "one");
                transport.Publish("chat.room", new List<string> { "two", "three" });
                transport.Publish("chat.room", "chat.replies", "four");
                // Arrival order is not fixed, so the four messages are sorted by Data, and "four",
                // the one with a reply subject, comes first. Four messages from three calls shows
                // that publishing the list sent each of its strings as a message of its own.
                var messages = Enumerable.Range(0, 4).Select(i => Take(received)).OrderBy(m => m.Data).ToList();
                Assert.Equal(new[] { "four", "one", "three", "two" }, messages.Select(m => m.Data));
                Assert.Equal(new[] { "chat.replies", null, null, null }, messages.Select(m => m.ReplySubject));
                // The stub fills User, Application and Tenant from the sender's session, so this
                // checks the values the transport put in its session.
                Assert.All(messages, m => Assert.Equal("chat.room alice tests acme", $"{m.Subject} {m.User} {m.Application} {m.Tenant}"));
                transport.Stop();
            }
        }

        [Fact]
        public void SubscribesWithWildcardsAndUnsubscribes()
        {
            using (var stub = new Stub(1))
            {
                var transport = Start(Config(stub.Gateways));
                var calls = new ConcurrentQueue<string>();
                var events = new ConcurrentQueue<string>();
                // The event is counted apart from the callbacks. The test waits for three events,
                // one for each publish, while the callbacks run once for each matching
                // subscription.
                transport.MbMessageEvent += (sender, e) => events.Enqueue(e.Message.Data);
                OnMbMessageCallback one = (subject, m) => calls.Enqueue("one " + subject + " " + m.Data);
                OnMbMessageCallback two = (subject, m) => calls.Enqueue("two " + subject + " " + m.Data);
                OnMbMessageCallback three = (subject, m) => calls.Enqueue("three " + subject + " " + m.Data);
                transport.Subscribe("news.*", one);
                transport.Subscribe("news.*", two);
                transport.Subscribe("news.>", three);
                // In the stub, "*" matches one token and ">" matches one or more. So
                // "news.sport.football" matches only "news.>", which calls three, and "news.sport"
                // matches both patterns, which calls one, two and three. That makes the four calls
                // awaited below.
                transport.Publish("news.sport.football", "1");
                transport.Publish("news.sport", "2");
                Until(() => calls.Count == 4);
                // Removing callback one keeps two on "news.*", and removing "news.>" with no
                // callback drops three. So "news.weather" should reach two alone, which gives "two
                // news.* 3".
                transport.Unsubscribe("news.*", one);
                transport.Unsubscribe("news.>");
                transport.Publish("news.weather", "3");
                Until(() => events.Count == 3);
                // Leaves time for a callback that should have been removed to show up before the
                // exact list is compared.
                Thread.Sleep(300);
                Assert.Equal(new[] { "one news.* 2", "three news.> 1", "three news.> 2", "two news.* 2", "two news.* 3" }, calls.OrderBy(c => c));
                transport.Stop();
            }
        }

        [Fact]
        public void RequestGetsItsReplyOrNullAtTheTimeout()
        {
            using (var stub = new Stub(1))
            {
                var transport = Start(Config(stub.Gateways));
                var errors = new BlockingCollection<string>();
                transport.Exception += errors.Add;
                // The subscriber answers each request with twice its number, so "21" comes back as
                // "42". When no one answers "math.nobody", SendRequest gives null after its 500 ms
                // timeout.
                transport.Subscribe("math.double", (subject, m) => transport.Reply(m, (2 * int.Parse(m.Data)).ToString()));
                Assert.Equal("42", transport.SendRequest("math.double", "21", 10000).Data);
                Assert.Null(transport.SendRequest("math.nobody", "21", 500));
                // A plain publish has no reply subject, so the Reply inside the callback reports
                // that through the Exception event.
                transport.Publish("math.double", "1");
                Assert.Equal("ReplySubject is null!", Take(errors));
                transport.Stop();
            }
        }

        [Fact]
        public void AnswersTheMonitorWithItsOwnValues()
        {
            using (var stub = new Stub(1))
            {
                var transport = Start(Config(stub.Gateways));
                // No subscription is made, so the transport itself answers the monitor's broadcast
                // subject, with JSON holding its own Id and the names from its settings.
                var reply = JObject.Parse(transport.SendRequest(MbMonitor.BroadcastSubject, "", 10000).Data);
                Assert.Equal(transport.Id, (string)reply["TransportId"]);
                Assert.Equal("tests acme alice", $"{reply["Application"]} {reply["TenantName"]} {reply["UserName"]}");
                transport.Stop();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailsOverWithoutLosingMessages(bool useLoadBalancing)
        {
            using (var stub = new Stub(2))
            {
                var config = Config(stub.Gateways);
                config.UseLoadBalancing = useLoadBalancing;
                // Both gateways are listed in either case. With load balancing on, the stub's
                // balancer leaves out a gateway named in a failover query, so it can offer only
                // Gateways[1] after the switch.
                config.LoadBalancerConfig = new LoadBalancerConfig { Address = "127.0.0.1", Port = stub.Balancer };
                var transport = Start(config);
                var received = new ConcurrentDictionary<string, bool>();
                transport.Subscribe("orders", (subject, m) => received[m.Data] = true);
                stub.Expect("open gateway=" + stub.Gateways[0], "failover=false");
                stub.Failover(stub.Gateways[0]);
                // Publishing every 5 ms while the switch runs makes some messages fall between the
                // old connection and the new one.
                for (int i = 0; i < 200; i++)
                {
                    transport.Publish("orders", i.ToString());
                    Thread.Sleep(5);
                }
                // The stub closes the older connection of a transport only when a connection with
                // the same TransportId opens with IsFailover set. That is why the old gateway's
                // close is awaited after the new open.
                stub.Expect("open gateway=" + stub.Gateways[1], "failover=true");
                stub.Expect("close gateway=" + stub.Gateways[0]);
                // The dictionary is keyed by Data, so a duplicate delivery can't make up for a
                // lost message. All 200 distinct values must arrive.
                Until(() => received.Count == 200);
                Assert.True(transport.IsConnected);
                transport.Stop();
            }
        }

        [Fact]
        public void FailsOverPastAGatewayThatIsDown()
        {
            using (var stub = new Stub(1))
            {
                var config = Config(stub.Gateways);
                // The second listed gateway is at port 1. The test expects the transport to get
                // past it and open a failover session on the same stub gateway again.
                config.GatewaysConfig.Add(new GatewayConfig { InternalAddress = "ws://127.0.0.1:1" });
                var transport = Start(config);
                var received = new BlockingCollection<MbMessage>();
                transport.Subscribe("orders", (subject, m) => received.Add(m));
                stub.Failover(stub.Gateways[0]);
                stub.Expect("open gateway=" + stub.Gateways[0], "failover=true");
                stub.Expect("close gateway=" + stub.Gateways[0]);
                transport.Publish("orders", "after");
                Assert.Equal("after", Take(received).Data);
                Assert.True(transport.IsConnected);
                transport.Stop();
            }
        }

        [Fact]
        public void CannotFailOverWithOneGateway()
        {
            using (var stub = new Stub(1))
            {
                var transport = Start(Config(stub.Gateways));
                var errors = new BlockingCollection<string>();
                transport.Exception += errors.Add;
                // With one gateway there is nowhere to go, so the transport reports the failover
                // request through Exception rather than reconnecting.
                stub.Failover(stub.Gateways[0]);
                Assert.Equal("Cannot failover when using only 1 gateway.", Take(errors));
                transport.Stop();
            }
        }

        [Fact]
        public void ReconnectsWithItsSubscriptionsWhenTheGatewayIsBack()
        {
            // This is not a using block, because the stub is killed partway through and a new one
            // is started.
            var stub = new Stub(1);
            var transport = Start(Config(stub.Gateways));
            var received = new BlockingCollection<MbMessage>();
            transport.Subscribe("alerts", (subject, m) => received.Add(m));
            int disconnected = 0;
            transport.Disconnected += () => disconnected++;
            stub.Dispose();
            Until(() => disconnected == 1 && !transport.IsConnected);
            // stub.Gateways is read from the old stub before the variable is replaced, so the new
            // process listens on the same gateway ports. Its subscription list starts empty, so
            // "back" arrives only if the reconnect carried "alerts" in its session.
            using (stub = new Stub(stub.Gateways))
            {
                Until(() => transport.IsConnected);
                transport.Publish("alerts", "back");
                Assert.Equal("back", Take(received).Data);
                transport.Stop();
            }
        }

        [Fact]
        public void StopDisconnectsForGood()
        {
            using (var stub = new Stub(1))
            {
                var transport = Start(Config(stub.Gateways));
                int disconnected = 0;
                transport.Disconnected += () => disconnected++;
                stub.Expect("open");
                transport.Stop();
                stub.Expect("close");
                // Leaves time for a reconnect or a second Disconnected to show, so the asserts can
                // prove that Stop neither reconnects nor signals twice.
                Thread.Sleep(1000);
                Assert.Equal(1, disconnected);
                Assert.False(transport.IsConnected);
            }
        }

        [Fact]
        public void SecurityTokenReachesTheNextConnection()
        {
            using (var stub = new Stub(2))
            {
                var config = Config(stub.Gateways);
                config.SecurityToken = "first";
                var transport = Start(config);
                stub.Expect("open", "token=first");
                // The new token is expected only on the next connection. Two gateways are needed
                // here, because a failover with one gateway is refused.
                transport.SetSecurityToken("second");
                stub.Failover(stub.Gateways[0]);
                stub.Expect("open gateway=" + stub.Gateways[1], "token=second");
                transport.Stop();
            }
        }
    }
}
