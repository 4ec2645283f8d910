/*
 * Runs EvneRexAPI over a serial port with its default protocol against a StandIn in Modbus mode,
 * which logs each register write it receives. Each opcode, command and JSON write checked here
 * shows up as function 16 to unit 0, so the tests match those log lines rather than replies.
 */
using System.Text;
using System.Threading.Channels;
using TalleZa;
using Xunit;

namespace Tests
{
    /// <summary>
    /// EvneRexAPI with Modbus RTU: what ModbusMaster writes reaches the stand-in in --modbus mode
    /// </summary>
    public class ModbusTests : IDisposable
    {
        private const string Port = "COM_modbus";
        /// <summary>
        /// "--modbus" switches the StandIn to register writes on the same serial port.
        /// </summary>
        private readonly StandIn _device = new("--serial", Port, "--modbus");

        public void Dispose() => _device.Dispose();

        [Fact]
        public void OpcodesCommandsAndJsonArriveAsRegisterWrites()
        {
            var channel = Channel.CreateUnbounded<Packet>();
            var api = new EvneRexAPI(Port, channel, transportProtocol: TransportProtocol.Serial);

            // ModbusMaster hands no reply to the transport, so Connect ends without the answer it waits for
            Assert.False(api.Connect(false, out _));
            // Connect still writes to register 1 before giving up.
            Assert.True(_device.Saw("Modbus unit 0 function 16 address 1 count 1 data 0700"));

            // A command byte gives NO_BYTES and two writes, one to register 1 and then one to
            // register 16.
            Assert.Equal(API_Error.NO_BYTES, api.SendCommand((byte)4));
            Assert.True(_device.Saw("Modbus unit 0 function 16 address 1 count 1 data 0500"));
            Assert.True(_device.Saw("Modbus unit 0 function 16 address 16 count 1 data 0400"));
            // A float argument lengthens the write to three registers.
            api.SendCommand((byte)5, 3.0f);
            Assert.True(_device.Saw("Modbus unit 0 function 16 address 1 count 3 data 050000404000"));

            const string json = "{\"Info\":{\"serialNumber\":\"M\"},\"Commands\":{\"a\":1},\"Settings\":{\"b\":2},\"Linearisation__h_\":{\"c\":3},\"StreamInfo\":{}}";
            Assert.True(api.ParseJsonStringToJson(json, out _));
            api.SendJson();
            Assert.True(_device.Saw("Modbus unit 0 function 16 address 1 count 1 data 0200"));
            // The JSON goes out as ASCII at two bytes per register, so the count rounds up: a
            // 101-byte text needs 51 registers.
            Assert.True(_device.Saw($"Modbus unit 0 function 16 address 1 count {(json.Length + 1) / 2} data {Convert.ToHexString(Encoding.ASCII.GetBytes(json))}"));

            Assert.True(api.StartStreaming((_, _) => { }, out _));
            Assert.True(_device.Saw("Modbus unit 0 function 16 address 1 count 1 data 0800"));
            api.StopStreaming();
            api.ClosePort(DisconnectReason.ManualDisconnect);
            Assert.True(_device.Saw("Modbus unit 0 function 16 address 1 count 1 data FF00"));
            // No frame the StandIn received failed its CRC check.
            Assert.DoesNotContain(_device.Lines, line => line.Contains("wrong CRC"));
        }

        [Fact]
        public void ARequestThatFailsThrowsItsOwnError()
        {
            var api = new EvneRexAPI(Port, Channel.CreateUnbounded<Packet>(), transportProtocol: TransportProtocol.Serial);
            // With the device gone before any connect, the failure surfaces as
            // ObjectDisposedException instead of an API_Error.
            _device.Dispose();

            Assert.Throws<ObjectDisposedException>(() => api.SendCommand((byte)4));
        }
    }
}
