using TalleZa;
using Xunit;

namespace Tests
{
    public class StmApiTests : IDisposable
    {
        private const string Port = "COM_stm";
        private readonly StandIn _device = new("--serial", Port);
        private readonly STM_API _api = new(Port, CommunicationProtocol.brasaRo, TransportProtocol.Serial);

        public void Dispose() => _device.Dispose();

        [Fact]
        public void ConnectsReadsTheDescriptionAndCloses()
        {
            Assert.Equal(API_Error.NO_ERROR, _api.OpenPort(out _));
            Assert.True(_api.Connect(false, out API_Error error));
            Assert.Equal(API_Error.NO_ERROR, error);

            Assert.Equal("00:1A:2B:3C:4D:5E", _api.GetInfoDictionary(out _)["macAdress"]);
            Assert.Equal(14, _api.GetSettings(out _, ElectronicsChannel.Single).Count);
            Assert.Equal(8, _api.GetCommands(out _, ElectronicsChannel.Single)["setSwitchingOutput1Threshold"]);
            Assert.Equal("4 20", _api.GetJsonElementByPropertyName("outputRangeCurrent_mA_"));

            // Disconnect leaves the port open, and only ClosePort closes it.
            Assert.True(_api.Disconnect(out error));
            Assert.True(_api.IsPortOpen());
            Assert.True(_api.ClosePort(out error));
            Assert.False(_api.IsPortOpen());
        }

        [Fact]
        public void CommandsInARowEachReadTheirReply()
        {
            Assert.Equal(API_Error.NO_ERROR, _api.OpenPort(out _));
            Assert.True(_api.Connect(false, out _));

            // Running the four command forms twice checks that each reply is read, so a later
            // command does not pick up an earlier reply.
            for (int i = 0; i < 2; i++)
            {
                Assert.True(_api.SendCommand("factoryReset", out API_Error error));
                Assert.True(_api.SendCommand("setCalibrationPoint__h_", 1.5f, out error));
                Assert.True(_api.SendCommand((byte)1, out error));
                Assert.True(_api.SendCommand((byte)5, 2.5f, out error));
            }
            // An unknown numeric id fails with JSON_NULL, while an unknown name fails with
            // COMMAND_MALFORMED.
            Assert.False(_api.SendCommand((byte)99, out API_Error denied));
            Assert.Equal(API_Error.JSON_NULL, denied);
            Assert.False(_api.SendCommand("noSuchCommand", out denied));
            Assert.Equal(API_Error.COMMAND_MALFORMED, denied);
        }

        [Fact]
        public void SendOPCodeReadsTheJsonReplyAndRefusesAnotherReply()
        {
            Assert.Equal(API_Error.NO_ERROR, _api.OpenPort(out _));

            // There is no Connect here. SEND_JSON alone loads the description, as the serialNumber
            // read shows. COMMAND is answered with WRONG_BYTES, and CLOSE gets no reply.
            Assert.Equal(API_Error.NO_ERROR, _api.SendOPCode(OPCode.SEND_JSON));
            Assert.Equal("EVX-0001", _api.GetJsonElementByPropertyName("serialNumber"));
            Assert.Equal(API_Error.WRONG_BYTES, _api.SendOPCode(OPCode.COMMAND));
            Assert.Equal(API_Error.NO_ERROR, _api.SendOPCode(OPCode.KEEP_ALIVE));
            Assert.Equal(API_Error.NO_BYTES, _api.SendOPCode(OPCode.CLOSE));

            // With timeout 2, the wait for the missing CLOSE reply must end between 1.5 and 4
            // seconds.
            var quick = new STM_API(Port, CommunicationProtocol.brasaRo, TransportProtocol.Serial, timeout: 2);
            Assert.Equal(API_Error.NO_ERROR, quick.OpenPort(out _));
            var waited = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(API_Error.NO_BYTES, quick.SendOPCode(OPCode.CLOSE));
            Assert.InRange(waited.Elapsed.TotalSeconds, 1.5, 4);
        }

        [Fact]
        public void SendOPCodeWaitsForTheKeepAliveExchange()
        {
            // Ten fresh connections made with Connect(true), with twenty SEND_JSON calls each,
            // give the keep-alive exchange many chances to overlap a request. Every call must
            // still return NO_ERROR, and ClosePort frees the port for the next round.
            for (int round = 0; round < 10; round++)
            {
                var api = new STM_API(Port, CommunicationProtocol.brasaRo, TransportProtocol.Serial);
                Assert.Equal(API_Error.NO_ERROR, api.OpenPort(out _));
                Assert.True(api.Connect(true, out _));
                for (int i = 0; i < 20; i++)
                    Assert.Equal(API_Error.NO_ERROR, api.SendOPCode(OPCode.SEND_JSON));
                api.ClosePort(out _);
            }
        }

        [Fact]
        public void DebugConnectReadsTheShippedDescription()
        {
            // The in-memory transport needs no port name. After ClosePort, OpenPort succeeds
            // again.
            var api = new STM_API("", CommunicationProtocol.brasaRo, TransportProtocol.InMemory);

            Assert.True(api.DebugConnect(out API_Error error));
            Assert.Equal("1.0.0", api.GetJsonElementByPropertyName("firmwareVersion"));
            Assert.True(api.ClosePort(out _));
            Assert.Equal(API_Error.NO_ERROR, api.OpenPort(out _));
            Assert.True(api.IsPortOpen());
        }
    }
}
