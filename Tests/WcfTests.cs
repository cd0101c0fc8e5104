using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using WcfProvider;
using Xunit;

namespace Tests
{
    public class WcfTests : IDisposable, ILogHandler, ICallback, ICommandHandler
    {
        readonly int port;
        readonly BlockingCollection<string> log = new BlockingCollection<string>();
        readonly BlockingCollection<string> received = new BlockingCollection<string>();
        DuplexChannelFactory<IProvider> factory;

        public WcfTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
        }

        void ILogHandler.Log(string type, string message) { log.Add(type + ": " + message); }
        void ICallback.SnooperEvent(string eventType, string eventInfo) { received.Add(eventType + "=" + eventInfo); }
        void ICallback.PcmData(int[] data, int rms) { received.Add("pcm " + string.Join(",", data) + " rms " + rms); }
        string ICommandHandler.Execute(string command) { return "executed " + command; }

        IProvider Connect()
        {
            factory = new DuplexChannelFactory<IProvider>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None),
                new EndpointAddress(string.Format("net.tcp://localhost:{0}/SnooperService", port)));
            return factory.CreateChannel();
        }

        public void Dispose()
        {
            // Mono: a duplex client's Close() hangs
            if (factory != null) factory.Abort();
            SnooperWcfHost.Instance.StopWcfService();
        }

        string Next(BlockingCollection<string> from)
        {
            string item;
            return from.TryTake(out item, 5000) ? item : null;
        }

        [Fact]
        public void HostOpensAndClosesWithLog()
        {
            SnooperWcfHost.Instance.StartWcfService(port, false, this);
            Assert.Equal("INFO: Snooper remote service open and listening at port: " + port, Next(log));
            SnooperWcfHost.Instance.StopWcfService();
            Assert.Equal("INFO: Snooper remote service closed", Next(log));
        }

        [Fact]
        public void SubscriberToAllGetsBothCallbacks()
        {
            SnooperWcfHost.Instance.StartWcfService(port, false, this);
            Next(log);
            IProvider client = Connect();
            client.Subscribe("all");
            client.Command("sync");
            Assert.StartsWith("REMOTE SERVICE: Client with IP address 127.0.0.1 and sessionId=", Next(log));

            SnooperWcfHost.Instance.BrodcastEventInfo("RECORDING", "started");
            SnooperWcfHost.Instance.BrodcastPcmData(new[] { 1, -2, 3 }, 2);
            Assert.Equal("RECORDING=started", Next(received));
            Assert.Equal("pcm 1,-2,3 rms 2", Next(received));
        }

        [Fact]
        public void EventSubscriberGetsNoPcmAndNothingAfterUnsubscribe()
        {
            SnooperWcfHost.Instance.StartWcfService(port, false, this);
            IProvider client = Connect();
            client.Subscribe("event_info");
            client.Command("sync");
            SnooperWcfHost.Instance.BrodcastPcmData(new[] { 1 }, 1);
            SnooperWcfHost.Instance.BrodcastEventInfo("A", "1");
            Assert.Equal("A=1", Next(received));

            client.UnSubscribe("event_info");
            client.Command("sync");
            SnooperWcfHost.Instance.BrodcastEventInfo("B", "2");
            Thread.Sleep(500);
            Assert.Empty(received);
        }

        [Fact]
        public void CommandIsExecutedByTheHost()
        {
            SnooperWcfHost.Instance.StartWcfService(port, false, this, 20, this);
            Assert.Equal("executed start recording", Connect().Command("start recording"));
            SnooperWcfHost.Instance.StopWcfService();
            factory.Abort();

            SnooperWcfHost.Instance.StartWcfService(port, false, this);
            Assert.Null(Connect().Command("start recording"));
        }
    }
}
