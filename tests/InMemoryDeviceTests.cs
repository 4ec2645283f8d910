/*
 * Exercises EvneRexAPI with the InMemory transport, which needs no port or StandIn and answers
 * from the description it holds. The tests check connecting and reconnecting, command handling,
 * streaming packets against the streaming layout, streaming without a channel, and whether
 * commands sent after streaming get their own replies.
 */
using System.Threading.Channels;
using TalleZa;
using Xunit;

namespace Tests
{
    public class InMemoryDeviceTests
    {
        [Fact]
        public void ConnectsInMemoryToTheShippedDebugDescription()
        {
            // An empty address is enough for the InMemory transport.
            var api = new EvneRexAPI("", transportProtocol: TransportProtocol.InMemory);

            Assert.True(api.Connect(false, out API_Error error));
            Assert.Equal("1.0.0", api.GetInfoDictionary(out _)["firmwareVersion"]);
            Assert.Equal(16, api.GetCommands(out _)["setStartOfFactoryRange__h_"]);
            Assert.Equal(API_Error.NO_ERROR, api.ClosePort(DisconnectReason.ManualDisconnect));
            // Connect succeeds again after ClosePort on the same object.
            Assert.True(api.Connect(false, out error));
        }

        [Fact]
        public void CommandsAreAnsweredWithTheDescription()
        {
            var api = new EvneRexAPI("", transportProtocol: TransportProtocol.InMemory);
            Assert.True(api.Connect(false, out _));
            int changes = 0;
            api.HaveSettingsChangedEvent += (_, _) => changes++;

            Assert.Equal(API_Error.NO_ERROR, api.SendCommand("setStartOfRange"));
            Assert.Equal(API_Error.NO_ERROR, api.SendCommand("setCalibrationPoint__h_", 1.5f));
            // A raw byte is accepted when the description lists that command value.
            Assert.Equal(API_Error.NO_ERROR, api.SendCommand((byte)7));
            Assert.Equal(3, changes);
            Assert.Equal(API_Error.COMMAND_MALFORMED, api.SendCommand("noSuchCommand"));
        }

        [Fact]
        public void StreamsPacketsLaidOutAsTheStreamInfoSays()
        {
            var channel = Channel.CreateUnbounded<Packet>();
            var api = new EvneRexAPI("", channel, transportProtocol: TransportProtocol.InMemory, communicationProtocol: CommunicationProtocol.brasaRo);
            Assert.True(api.Connect(false, out _));

            // The layout maps each field name to its type in packet order, a uint then a float,
            // matching the eight-byte packets checked below.
            var layout = api.GetStreamingDictionary(out API_Error error);
            Assert.Equal(["timestamp", "distance"], layout.Keys);
            Assert.Equal([typeof(uint), typeof(float)], layout.Values.Select(v => v.t));

            // 20 per second gives a 50 000 gap; over one second about 20 packets arrive, and 12 to
            // 21 allows for start-up and jitter.
            api.SetStreamingSamplingRate(20);
            bool stopped = false;
            Assert.True(api.StartStreaming((_, _) => stopped = true, out error));
            Thread.Sleep(1000);
            api.StopStreaming();

            Assert.True(stopped);
            var packets = new List<Packet>();
            while (channel.Reader.TryRead(out Packet packet))
                packets.Add(packet);
            Assert.InRange(packets.Count, 12, 21);
            Assert.All(packets, p => Assert.Equal(8, p.content.Length));
            // The distance field counts packets: the first is 1 and the last equals the number
            // read, so 18 packets end with 18.
            Assert.Equal(1, BitConverter.ToSingle(packets[0].content, 4));
            Assert.Equal(packets.Count, BitConverter.ToSingle(packets[^1].content, 4));
            Assert.All(packets.Skip(1), p => Assert.InRange(BitConverter.ToUInt32(p.content, 0), 45_000u, 150_000u)); // microseconds since the previous packet

            var withoutChannel = new EvneRexAPI("", transportProtocol: TransportProtocol.InMemory);
            Assert.True(withoutChannel.Connect(false, out _));
            // With no packet channel, StartStreaming refuses with OBJECT_NULL and never marks
            // itself as streaming.
            Assert.False(withoutChannel.StartStreaming((_, _) => { }, out error));
            Assert.Equal(API_Error.OBJECT_NULL, error);
            Assert.False(withoutChannel.isStreaming);
        }

        [Fact]
        public void ACommandAfterStreamingReadsItsOwnReply()
        {
            var api = new EvneRexAPI("", Channel.CreateUnbounded<Packet>(), transportProtocol: TransportProtocol.InMemory, communicationProtocol: CommunicationProtocol.brasaRo);
            Assert.True(api.Connect(false, out _));

            // Five short start-stop rounds, each followed by a command that must succeed, so
            // stream data still arriving is not mistaken for its reply.
            for (int i = 0; i < 5; i++)
            {
                Assert.True(api.StartStreaming((_, _) => { }, out _));
                Thread.Sleep(20);
                api.StopStreaming();
                Assert.Equal(API_Error.NO_ERROR, api.SendCommand("setStartOfRange"));
            }
        }
    }
}
