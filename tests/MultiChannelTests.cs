/*
 * Runs EvneRexAPI, ValtetroAPI and eddyCalibration_API against a StandIn serving a two-channel
 * description from TwoChannels.json. Each channel has its own command numbers and its own
 * sections, named by suffixes such as "Settings__ch1_" and "Linearisation__h_ch2_". The tests
 * check reading per channel, parsing replies into the right channel, and that edits to one channel
 * reach the device without touching the other. A fresh API connecting afterwards reads back what
 * the device stored.
 */
using TalleZa;
using Xunit;
using static TalleZa.ElectronicsChannel;

namespace Tests
{
    /// <summary>
    /// A 2-channel controller served by the stand-in from tests/TwoChannels.json
    /// </summary>
    public class MultiChannelTests : IDisposable
    {
        private const string Port = "COM_channels";
        /// <summary>
        /// The description file is looked up beside the test binaries.
        /// </summary>
        private readonly StandIn _device = new("--serial", Port, "--description", Path.Combine(AppContext.BaseDirectory, "TwoChannels.json"));
        /// <summary>
        /// Built with default protocol settings and connected by the constructor before each test.
        /// </summary>
        private readonly EvneRexAPI _api = new(Port);

        public MultiChannelTests() => Assert.True(_api.Connect(false, out _));

        public void Dispose() => _device.Dispose();

        /// <summary>
        /// Single throws if the name is missing or appears twice, so a mix-up between channels
        /// fails the test.
        /// </summary>
        private static object Value(List<Setting> settings, string name) => settings.Single(s => s.Name == name).SelectedItem;

        [Fact]
        public void EachChannelHasItsOwnSections()
        {
            Assert.Equal(2, _api.GetNumberOfChannels());
            // Channel 2's command numbers differ from channel 1's: setStartOfRange is 1 on one and
            // 21 on the other.
            Assert.Equal(1, _api.GetCommands(out _, Channel1)["setStartOfRange"]);
            Assert.Equal(21, _api.GetCommands(out _, Channel2)["setStartOfRange"]);
            Assert.Equal(1.5, Value(_api.GetSettings(out _, Channel1), "carrierAmplitude__ch1_"));
            Assert.Equal(2.5, Value(_api.GetSettings(out _, Channel2), "carrierAmplitude__ch2_"));
            // Settings read for channel 2 carry the Channel2 tag.
            Assert.Contains(SettingTag.Channel2, _api.GetSettings(out _, Channel2).Single(s => s.Name == "measurementRange__h_ch2_").Tags);
            Assert.Equal(20.0, Value(_api.GetLinearisationTables(out _, Channel2), "numberOfCalibrationPoints"));
            Assert.Equal(1.5, Value(_api.GetInitialSettingList(out _, Channel1), "carrierAmplitude__ch1_"));
            Assert.Equal(2.5, Value(_api.GetInitialSettingList(out _, Channel2), "carrierAmplitude__ch2_"));
            // The property name is looked up in the chosen channel's sections.
            Assert.Equal("20", _api.GetJsonElementByPropertyName("numberOfCalibrationPoints", Channel2));
        }

        [Fact]
        public void RepliesAreTakenIntoTheirChannel()
        {
            // The section name is passed without a suffix, and the channel argument selects
            // "Settings__ch1_" in the JSON.
            var channel1 = _api.ParseJsonStringToSettingsList("{\"Settings__ch1_\": {\"carrierAmplitude__ch1_\": 3}}", "Settings", out API_Error error, Channel1);
            Assert.Equal(API_Error.NO_ERROR, error);
            Assert.Equal(3.0, Value(channel1, "carrierAmplitude__ch1_"));

            var channel2 = _api.ParseJsonStringToSettingsList("{\"Settings__ch2_\": {\"carrierAmplitude__ch2_\": 3.5}}", "Settings", out error, Channel2);
            Assert.Equal(API_Error.NO_ERROR, error);
            // Parsing also stores the value in the API's channel 2 settings.
            Assert.Equal(3.5, Value(_api.GetSettings(out _, Channel2), "carrierAmplitude__ch2_"));

            // The linearisation section is found the same way from its base name
            // "Linearisation__h_".
            var linearisation = _api.ParseJsonStringToSettingsList("{\"Linearisation__h_ch2_\": {\"numberOfCalibrationPoints\": 25}}", "Linearisation__h_", out error, Channel2);
            Assert.Equal(API_Error.NO_ERROR, error);
            Assert.Equal(25.0, Value(linearisation, "numberOfCalibrationPoints"));
            // Channel 1's linearisation keeps its own value of 10.
            Assert.Equal(10.0, Value(_api.GetLinearisationTables(out _, Channel1), "numberOfCalibrationPoints"));
        }

        [Fact]
        public void EditsOfOneChannelReachTheDevice()
        {
            // The edits to both channels are staged locally and go out together in the one
            // SendJson below.
            Assert.True(_api.UpdateSingularSetting("carrierAmplitude__ch2_", [3.25], Channel2));
            // A hand-built Setting replaces channel 2's linearisation value before it is sent.
            Assert.True(_api.UpdateLinearisation([new("numberOfCalibrationPoints", [30.0], [SettingTag.Visible], SettingCardinality.Singular)], out _, Channel2));
            Assert.Equal(30.0, Value(_api.GetLinearisationTables(out _, Channel2), "numberOfCalibrationPoints"));
            Assert.Equal("30", _api.GetJsonElementByPropertyName("numberOfCalibrationPoints", Channel2));
            List<Setting> settings = _api.GetSettings(out _, Channel1);
            settings.Single(s => s.Name == "carrierAmplitude__ch1_").SelectedItem = 1.75;
            Assert.True(_api.SetSettings(settings, out _, Channel1));
            // Per the values read back, this sets 12 calibration points and a measurement range of
            // 6 on channel 2.
            _api.SetCalibrationParameters(12, 6, "numberOfCalibrationPoints", Channel2, out _);
            Assert.Equal(API_Error.NO_ERROR, _api.SendJson());

            var again = new EvneRexAPI(Port);
            Assert.True(again.Connect(false, out _));
            Assert.Equal("1.75", again.GetJsonElementByPropertyName("carrierAmplitude__ch1_", Channel1));
            Assert.Equal("3.25", again.GetJsonElementByPropertyName("carrierAmplitude__ch2_", Channel2));
            Assert.Equal("12", again.GetJsonElementByPropertyName("numberOfCalibrationPoints", Channel2));
            // Channel 1's calibration points stay at 10 even though channel 2 changed.
            Assert.Equal("10", again.GetJsonElementByPropertyName("numberOfCalibrationPoints", Channel1));
            Assert.Equal("6", again.GetJsonElementByPropertyName("measurementRange__h_ch2_", Channel2));
        }

        [Fact]
        public void ValtetroSetsAParameterOnTheChannelItNames()
        {
            // ValtetroAPI connects by port name alone.
            var valtetro = new ValtetroAPI();
            Assert.True(valtetro.Connect(Port));

            // The parameter is written to channel 2 only; channel 1 keeps 0.5.
            Assert.True(valtetro.SetParameter(ValtetroAPI.ConfigurableValue.AlarmThreshold, [0.75], Channel2));

            var again = new EvneRexAPI(Port);
            Assert.True(again.Connect(false, out _));
            Assert.Equal("0.75", again.GetJsonElementByPropertyName("alarmThreshold", Channel2));
            Assert.Equal("0.5", again.GetJsonElementByPropertyName("alarmThreshold", Channel1));
        }

        [Fact]
        public void CalibrationAddressesTheSecondChannel()
        {
            // _api gives up the port first so the calibration API can set up on it.
            Assert.Equal(API_Error.NO_ERROR, _api.ClosePort(DisconnectReason.ManualDisconnect));
            var calibration = new eddyCalibration_API();
            Assert.Equal(API_Error.NO_ERROR, calibration.Setup(Port));

            Assert.Equal(21, calibration.GetCommandForChannel(Channel2, "setStartOfRange"));
            // The range commands are fetched per channel: 26 for channel 2's start and 17 for
            // channel 1's end.
            Assert.Equal(26, calibration.GetStartOfRangeForChannel(Channel2));
            Assert.Equal(17, calibration.GetEndOfRangeForChannel(Channel1));
            // Starts an 8-point calibration on channel 2, and the out value echoes the count.
            Assert.True(calibration.StartCalibration(Payload.StartCalibration, 8, Channel2, out int points, 5));
            Assert.Equal(8, points);
            // The new count is stored for channel 2 while channel 1 stays at 10.
            Assert.Equal("8", calibration.GetJsonElementByPropertyName("numberOfCalibrationPoints", Channel2));
            Assert.Equal("10", calibration.GetJsonElementByPropertyName("numberOfCalibrationPoints", Channel1));
            // The exact payload the device received for channel 2 is matched in full.
            Assert.True(_device.Saw("brasaRo opcode 5 with 5 bytes [0400000040]"));
        }
    }
}
