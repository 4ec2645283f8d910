/*
 * Runs EvneRexAPI over TCP on loopback, mostly against a StandIn listening on a fixed port and
 * once against an inline TcpListener that scripts its replies. The tests cover the full cycle of
 * connect, command, JSON, streaming and close. They also cover what streaming and keep-alive do
 * when the device fails, reopening a port, and connecting with nothing listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using TalleZa;
using Xunit;

namespace Tests
{
    public class EvneRexTcpTests : IDisposable
    {
        private readonly StandIn _device = new("--tcp", "50231");

        public void Dispose() => _device.Dispose();

        [Fact]
        public void ConnectsCommandsSendsJsonAndStreamsOverTcp()
        {
            var channel = Channel.CreateUnbounded<Packet>();
            // The TCP address is given as host:port, in the same string argument that serial tests
            // use for the port name.
            var api = new EvneRexAPI("127.0.0.1:50231", channel, transportProtocol: TransportProtocol.TCP, communicationProtocol: CommunicationProtocol.brasaRo);

            Assert.True(api.Connect(false, out API_Error error));
            // The StandIn's description reports this serial number.
            Assert.Equal("EVX-0001", api.GetInfoDictionary(out _)["serialNumber"]);
            Assert.Equal(API_Error.NO_ERROR, api.SendCommand("factoryReset"));
            Assert.True(api.UpdateSingularSetting("alarmThreshold", [0.8]));
            Assert.Equal(API_Error.NO_ERROR, api.SendJson());
            // After SendJson the local description reads the new value back as a string.
            Assert.Equal("0.8", api.GetJsonElementByPropertyName("alarmThreshold", ElectronicsChannel.Single));
            Assert.True(_device.Saw("brasaRo opcode 2 with"));

            api.SetStreamingSamplingRate(50);
            Assert.True(api.StartStreaming((_, _) => { }, out error));
            Thread.Sleep(500);
            api.StopStreaming();
            // 50 per second for half a second gives about 25 packets, and Reader.Count counts
            // those still queued.
            Assert.InRange(channel.Reader.Count, 15, 26);

            Assert.Equal(API_Error.NO_ERROR, api.ClosePort(DisconnectReason.ManualDisconnect));
            Assert.False(api.IsPortOpen());
        }

        [Fact]
        public void StreamingStopsAndSaysSoWhenTheDeviceGoesAway()
        {
            var api = new EvneRexAPI("127.0.0.1:50231", Channel.CreateUnbounded<Packet>(), transportProtocol: TransportProtocol.TCP, communicationProtocol: CommunicationProtocol.brasaRo);
            Assert.True(api.Connect(false, out _));
            using var stopped = new ManualResetEventSlim();

            Assert.True(api.StartStreaming((_, _) => stopped.Set(), out _));
            Thread.Sleep(200);
            // Removing the device mid-stream must end streaming on its own: the callback fires and
            // isStreaming turns false without StopStreaming.
            _device.Dispose();

            Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(api.isStreaming);
        }

        [Fact]
        public void KeepAliveGoesOnAfterAWrongAnswer()
        {
            // A device that answers the second keep-alive with a deny instead of a keep-alive
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the operating system pick a free port, which is read back from
            // LocalEndpoint when the API is built.
            listener.Start();
            int keepAlives = 0;
            // The scripted device reads fixed three-byte headers, so it can only follow requests
            // that carry no payload.
            _ = Task.Run(() =>
            {
                using NetworkStream stream = listener.AcceptTcpClient().GetStream();
                byte[] json = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "debug.txt"));
                byte[] header = new byte[3];
                while (true)
                {
                    stream.ReadExactly(header);
                    // INIT gets a SEND_JSON reply whose length is written as two bytes, low byte
                    // first, followed by the debug.txt JSON; every other request counts as a
                    // keep-alive and the second one gets DENY.
                    stream.Write(header[0] == (byte)OPCode.INIT ? [(byte)OPCode.SEND_JSON, (byte)json.Length, (byte)(json.Length >> 8), .. json]
                                 : ++keepAlives == 2 ? [(byte)OPCode.DENY, 0, 0] : [(byte)OPCode.KEEP_ALIVE, 1, 0]);
                }
            });
            var api = new EvneRexAPI("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, transportProtocol: TransportProtocol.TCP);
            using var dead = new ManualResetEventSlim();
            api.ConnectionDead += (_, _) => dead.Set();

            Assert.True(api.Connect(true, out _));
            // The DENY must raise ConnectionDead within five seconds.
            Assert.True(dead.Wait(TimeSpan.FromSeconds(5)));
            // The keep-alive loop still carries on, so a third request must arrive after the wrong
            // answer.
            Assert.True(SpinWait.SpinUntil(() => keepAlives == 3, TimeSpan.FromSeconds(10)));
            api.ClosePort(DisconnectReason.ManualDisconnect);
            listener.Stop();
        }

        [Fact]
        public void ThePortClosesAndOpensAgain()
        {
            // STM_API opens and closes the port apart from Connect; a closed port must open again
            // and still allow Connect.
            var api = new STM_API("127.0.0.1:50231", CommunicationProtocol.brasaRo, TransportProtocol.TCP);

            Assert.Equal(API_Error.NO_ERROR, api.OpenPort(out _));
            Assert.True(api.ClosePort(out _));
            Assert.Equal(API_Error.NO_ERROR, api.OpenPort(out _));
            Assert.True(api.Connect(false, out _));
        }

        [Fact]
        public void ConnectWithoutADeviceGivesPortClosed()
        {
            // Nothing listens on this port, so Connect fails with PORT_CLOSED.
            var api = new EvneRexAPI("127.0.0.1:50239", transportProtocol: TransportProtocol.TCP);

            Assert.False(api.Connect(false, out API_Error error));
            Assert.Equal(API_Error.PORT_CLOSED, error);
        }
    }
}
