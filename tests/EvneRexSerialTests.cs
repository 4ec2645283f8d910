/*
 * Drives EvneRexAPI over a serial port against a StandIn that logs each brasaRo frame it receives,
 * so tests check both the API's return values and what reached the device. Each test gets a fresh
 * StandIn, packet channel and API, because xUnit builds a new class instance per test, and Dispose
 * shuts the StandIn down afterwards. Every test connects first. Some then remove the device
 * mid-test to see how sending and keep-alive react.
 */
using System.Threading.Channels;
using TalleZa;
using Xunit;

namespace Tests
{
    /// <summary>
    /// EvneRexAPI with brasaRo over the serial line of the device stand-in
    /// </summary>
    public class EvneRexSerialTests : IDisposable
    {
        /// <summary>
        /// The StandIn and the API must use the same port string for frames to reach the device.
        /// </summary>
        private const string Port = "COM_evnerex";
        private readonly StandIn _device = new("--serial", Port);
        /// <summary>
        /// Unbounded, so streamed packets pile up during a test and are drained only after
        /// StopStreaming.
        /// </summary>
        private readonly Channel<Packet> _channel = Channel.CreateUnbounded<Packet>();
        private readonly EvneRexAPI _api;

        public EvneRexSerialTests()
        {
            // The constructor only configures the API; no test talks to the device before calling
            // Connect.
            _api = new EvneRexAPI(Port, _channel, transportProtocol: TransportProtocol.Serial, communicationProtocol: CommunicationProtocol.brasaRo);
        }

        public void Dispose() => _device.Dispose();

        [Fact]
        public void KnownCommandsAreAnsweredAndUnknownOnesRefused()
        {
            Assert.True(_api.Connect(false, out _));
            int changes = 0;
            // Counted to show that each accepted command raises HaveSettingsChangedEvent exactly
            // once and a refused one raises none.
            _api.HaveSettingsChangedEvent += (_, _) => changes++;

            // Commands are accepted both by name and by Payload byte, with or without a float
            // argument.
            Assert.Equal(API_Error.NO_ERROR, _api.SendCommand("setStartOfRange"));
            Assert.Equal(API_Error.NO_ERROR, _api.SendCommand("setCalibrationPoint__h_", 2.5f));
            Assert.Equal(API_Error.NO_ERROR, _api.SendCommand((byte)Payload.FactoryReset));
            Assert.Equal(API_Error.NO_ERROR, _api.SendCommand((byte)Payload.SetCalibrationPoint, 1.25f));
            Assert.Equal(4, changes);
            // The StandIn's log line is matched whole, so both the opcode and the exact payload
            // bytes of the last float command are checked.
            Assert.True(_device.Saw("brasaRo opcode 5 with 5 bytes [050000A03F]"));

            // An unknown name and an unknown byte both come back as COMMAND_MALFORMED, and the
            // count staying at 4 shows no event fired for them.
            Assert.Equal(API_Error.COMMAND_MALFORMED, _api.SendCommand("noSuchCommand"));
            Assert.Equal(API_Error.COMMAND_MALFORMED, _api.SendCommand((byte)99));
            Assert.Equal(4, changes);
        }

        [Fact]
        public void StreamsAtTheSetRateUntilStopped()
        {
            Assert.True(_api.Connect(false, out _));
            // The rate is clamped to 1..100 and the clamped value returned: 50 stays 50, 500 gives
            // 100, 0 gives 1.
            Assert.Equal(50, _api.SetStreamingSamplingRate(50));
            Assert.Equal(100, _api.SetStreamingSamplingRate(500));
            Assert.Equal(1, _api.SetStreamingSamplingRate(0));
            // Restores 50 after the clamping checks left the rate at 1.
            _api.SetStreamingSamplingRate(50);
            bool stopped = false;

            // The callback runs when streaming stops, so the flag shows StopStreaming invoked it.
            Assert.True(_api.StartStreaming((_, _) => stopped = true, out _));
            Thread.Sleep(1000);
            _api.StopStreaming();

            Assert.True(stopped);
            var packets = new List<Packet>();
            while (_channel.Reader.TryRead(out Packet packet))
                packets.Add(packet);
            // At 50 per second for about one second, roughly 50 packets are expected; the range
            // allows for start-up delay and timing jitter.
            Assert.InRange(packets.Count, 35, 51);
            // Each packet holds a uint32 at offset 0 and a float at offset 4, eight bytes in all.
            Assert.All(packets, p => Assert.Equal(8, p.content.Length));
            // At 50 per second the nominal gap is 20 000, so 15 000 to 40 000 tolerates jitter.
            Assert.InRange(BitConverter.ToUInt32(packets[^1].content, 0), 15_000u, 40_000u); // microseconds since the previous packet
            // The float changes over the run, so the device streams live values rather than a
            // constant.
            Assert.NotEqual(BitConverter.ToSingle(packets[0].content, 4), BitConverter.ToSingle(packets[^1].content, 4));
        }

        [Fact]
        public void KeepAliveNoticesWhenTheDeviceStopsAnswering()
        {
            using var dead = new ManualResetEventSlim();
            // A wait handle lets the test block until the event fires on another thread.
            _api.ConnectionDead += (_, _) => dead.Set();

            // Passing true turns on keep-alive, whose requests the StandIn logs as opcode 7
            // frames.
            Assert.True(_api.Connect(true, out _));
            // SpinUntil's result is not asserted; the wait only gives at least two keep-alive
            // rounds a chance to succeed before the device goes away.
            SpinWait.SpinUntil(() => _device.Lines.Count(line => line.StartsWith("brasaRo opcode 7")) >= 2, TimeSpan.FromSeconds(5));
            Assert.False(dead.IsSet);
            _device.Dispose();

            // The 20-second bound leaves room for the keep-alive interval and any timeout before
            // the connection is declared dead.
            Assert.True(dead.Wait(TimeSpan.FromSeconds(20)));
        }

        [Fact]
        public void AfterAFailedSendAnotherThreadStillGetsItsAnswer()
        {
            Assert.True(_api.Connect(false, out _));
            // Removing the device after connecting makes the next send fail; the pause gives the
            // loss time to take effect.
            _device.Dispose();
            Thread.Sleep(500);

            Assert.NotEqual(API_Error.NO_ERROR, _api.SendCommand("factoryReset"));
            API_Error answer = API_Error.NO_ERROR;
            // A second sender on another thread must neither hang nor get a success after the
            // first send failed, and the Join timeout catches a hang.
            var other = new Thread(() => answer = _api.SendCommand("factoryReset")) { IsBackground = true };
            other.Start();
            Assert.True(other.Join(TimeSpan.FromSeconds(10)));
            Assert.NotEqual(API_Error.NO_ERROR, answer);
        }

        [Fact]
        public void DisconnectKeepsThePortOpenAndClosePortClosesIt()
        {
            Assert.True(_api.Connect(false, out _));

            // Disconnect ends the session but leaves the port open; only ClosePort closes it.
            Assert.True(_api.Disconnect());
            Assert.True(_api.IsPortOpen());
            Assert.Equal(API_Error.NO_ERROR, _api.ClosePort(DisconnectReason.ManualDisconnect));
            Assert.False(_api.IsPortOpen());
            // Waits up to two seconds for two opcode 255 frames, then requires both to carry no
            // payload and get no reply from the StandIn.
            SpinWait.SpinUntil(() => _device.Lines.Count(line => line.StartsWith("brasaRo opcode 255")) == 2, TimeSpan.FromSeconds(2));
            Assert.Equal(2, _device.Lines.Count(line => line.StartsWith("brasaRo opcode 255 with 0 bytes [] -> no reply")));

            // A second API on the same port, built with default protocol arguments; closing with
            // ConnectionLost reports CONNECTION_WAS_TERMINATED instead of NO_ERROR.
            var lost = new EvneRexAPI(Port);
            Assert.True(lost.Connect(false, out _));
            Assert.Equal(API_Error.CONNECTION_WAS_TERMINATED, lost.ClosePort(DisconnectReason.ConnectionLost));
        }

        [Fact]
        public void EditedSettingsReachTheDeviceThroughSendJson()
        {
            Assert.True(_api.Connect(false, out _));

            // Each edit path below changes only the API's local description; nothing reaches the
            // device until SendJson.
            Assert.True(_api.UpdateSingularSetting("carrierAmplitude_Vrms_", [2.25]));
            Assert.True(_api.UpdateSingularSetting("enableAlarm", [true]));
            Assert.True(_api.UpdateSingularSetting("outputRangeVoltage_V_", [1.0, 5.0]));
            List<Setting> settings = _api.GetSettings(out _);
            settings.Single(s => s.Name == "alarmThreshold").SelectedItem = 0.75;
            Assert.True(_api.SetSettings(settings, out _, ElectronicsChannel.Single));
            List<Setting> linearisation = _api.GetLinearisationTables(out _);
            linearisation.Single(s => s.Name == "numberOfADCPoints").SelectedItem = 7.0;
            Assert.True(_api.UpdateLinearisation(linearisation, out _));
            // Per the expected values below, this sets numberOfCalibrationPoints to 12 and
            // measurementRange__h_ to 3.5, and the result comes only through the out error.
            _api.SetCalibrationParameters(12, 3.5f, "numberOfCalibrationPoints", ElectronicsChannel.Single, out API_Error error);
            Assert.Equal(API_Error.NO_ERROR, error);

            Assert.Equal(API_Error.NO_ERROR, _api.SendJson());

            // A fresh API reads the description from the device, showing the values were stored
            // there and not only in _api.
            var again = new EvneRexAPI(Port);
            Assert.True(again.Connect(false, out _));
            // Values come back as strings: doubles without trailing zeros, booleans in lowercase,
            // arrays space-separated.
            foreach (var (name, value) in new[] { ("carrierAmplitude_Vrms_", "2.25"), ("enableAlarm", "true"), ("outputRangeVoltage_V_", "1 5"),
                                                  ("alarmThreshold", "0.75"), ("numberOfADCPoints", "7"), ("numberOfCalibrationPoints", "12"), ("measurementRange__h_", "3.5") })
            {
                Assert.Equal(value, _api.GetJsonElementByPropertyName(name, ElectronicsChannel.Single));
                Assert.Equal(value, again.GetJsonElementByPropertyName(name, ElectronicsChannel.Single));
            }
        }
    }
}
