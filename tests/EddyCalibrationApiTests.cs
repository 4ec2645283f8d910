using TalleZa;
using Xunit;

namespace Tests
{
    public class EddyCalibrationApiTests : IDisposable
    {
        private const string Port = "COM_calibration";
        private readonly StandIn _device = new("--serial", Port);
        private readonly eddyCalibration_API _api = new();

        public void Dispose() => _device.Dispose();

        [Fact]
        public void SetupNeedsAPortAndTerminateNeedsASetup()
        {
            Assert.Equal(API_Error.REQUEST_DENIED, _api.TerminateConnection());
            Assert.Equal(API_Error.PORT_CLOSED, _api.SendCommand("setEndOfRange", 1.0f));
            Assert.Equal(API_Error.EMPTY_PARAMETER, _api.Setup(""));
            Assert.Equal(API_Error.NO_ERROR, _api.Setup(Port));
            Assert.Equal(API_Error.NO_ERROR, _api.TerminateConnection());
            Assert.False(_api._setup);
        }

        [Fact]
        public void StartCalibrationSetsThePointsAndSendsThePayload()
        {
            Assert.Equal(API_Error.NO_ERROR, _api.Setup(Port));

            foreach (var (payload, name) in _api.calibrationPointNames)
            {
                // For each pair, the 6 points land in the setting the pair names. The command
                // frame is the payload byte followed by four zero bytes, the same width as a float
                // argument, which is why 2.0f travels as 00000040 in EvneRexDllTests.
                Assert.True(_api.StartCalibration(payload, 6, ElectronicsChannel.Single, out int points, 4.5f));
                Assert.Equal(6, points);
                Assert.Equal("6", _api.GetJsonElementByPropertyName(name));
                Assert.True(_device.Saw($"brasaRo opcode 5 with 5 bytes [{(byte)payload:X2}00000000]"));
            }
            // The 4.5 passed to every StartCalibration call ends up in this setting.
            Assert.Equal("4.5", _api.GetJsonElementByPropertyName("measurementRange__h_"));
            Assert.False(_api.StartCalibration(Payload.StartCalibration, -2, ElectronicsChannel.Single, out _));
        }

        [Fact]
        public void CommandsAndSettingsReachTheDevice()
        {
            Assert.Equal(API_Error.NO_ERROR, _api.Setup(Port));

            Assert.Equal(17, _api.GetCommands()["setEndOfFactoryRange__h_"]);
            Assert.Equal(16, _api.GetStartOfRangeForChannel(ElectronicsChannel.Single));
            Assert.Equal(17, _api.GetEndOfRangeForChannel(ElectronicsChannel.Single));

            // The overloads differ in their results: by name alone or by raw byte they return
            // bool, while with a float argument or a Payload they return API_Error. So an unknown
            // name gives false in one form and COMMAND_MALFORMED in the other.
            Assert.True(_api.SendCommand("setEndOfRange"));
            Assert.Equal(API_Error.NO_ERROR, _api.SendCommand("setSwitchingOutput1Threshold", 3.0f));
            Assert.Equal(API_Error.NO_ERROR, _api.SendCommand(Payload.Invert));
            Assert.Equal(API_Error.NO_ERROR, _api.SendCommand(Payload.SetCalibrationPoint, 1.0f));
            Assert.True(_api.SendCommand((byte)16));
            Assert.False(_api.SendCommand("noSuchCommand"));
            Assert.Equal(API_Error.COMMAND_MALFORMED, _api.SendCommand("noSuchCommand", 1.0f));

            Assert.True(_api.UpdateJson("switchingOutput1Hysteresis", [0.3]));
            Assert.False(_api.UpdateJson("noSuchSetting", [0.3]));
            Assert.True(_api.SendJson());
            Assert.Equal(API_Error.NO_ERROR, _api.TerminateConnection());
            Assert.Equal(API_Error.NO_ERROR, _api.Setup(Port));
            Assert.Equal("0.3", _api.GetJsonElementByPropertyName("switchingOutput1Hysteresis"));
        }
    }
}
