using TalleZa;
using Xunit;
using static TalleZa.ValtetroAPI;

namespace Tests
{
    public class ValtetroApiTests : IDisposable
    {
        private const string Port = "COM_valtetro";
        private readonly StandIn _device = new("--serial", Port);
        private readonly ValtetroAPI _api = new();

        public void Dispose() => _device.Dispose();

        [Fact]
        public void ReadsAndChangesParametersAndSendsCommands()
        {
            Assert.True(_api.Connect(Port));

            // The type argument of GetParameter picks the conversion: string, bool, float, int or
            // float array.
            Assert.Equal("1.0.0", _api.GetParameter<string>(ConfigurableValue.Firmware));
            Assert.True(_api.GetParameter<bool>(ConfigurableValue.FactoryLinearization));
            Assert.Equal(1.5f, _api.GetParameter<float>(ConfigurableValue.CarrierAmplitude));
            Assert.Equal(1000000, _api.GetParameter<int>(ConfigurableValue.CarrierFrequency));
            Assert.Equal([4f, 20f], _api.GetParameter<float[]>(ConfigurableValue.OutputRangeCurrent));

            // SetParameter takes one element per value, so the current range needs two. The 0.9
            // written here reads back as 0.9f.
            Assert.True(_api.SetParameter(ConfigurableValue.AlarmThreshold, [0.9]));
            Assert.True(_api.SetParameter(ConfigurableValue.OutputRangeCurrent, [0.0, 24.0]));
            Assert.True(_api.SetParameter(ConfigurableValue.EnableAlarm, [true]));
            Assert.Equal(0.9f, _api.GetParameter<float>(ConfigurableValue.AlarmThreshold));
            Assert.Equal([0f, 24f], _api.GetParameter<float[]>(ConfigurableValue.OutputRangeCurrent));
            Assert.True(_api.GetParameter<bool>(ConfigurableValue.EnableAlarm));

            Assert.True(_api.SendCommand(ValtetroAPICommand.FactoryReset));
            Assert.True(_api.SendCommand(ValtetroAPICommand.SetClibrationPoint, 0.5f));
            Assert.True(_api.SetCalibrationParameters(8, 1.25f));
            Assert.True(_api.Disconnect());
            Assert.True(_device.Saw("brasaRo opcode 5 with 5 bytes [050000003F]"));

            var device = new EvneRexAPI(Port);
            Assert.True(device.Connect(false, out _));
            // The values from SetCalibrationParameters(8, 1.25f) appear as
            // numberOfCalibrationPoints and measurementRange__h_.
            Assert.Equal("8", device.GetJsonElementByPropertyName("numberOfCalibrationPoints", ElectronicsChannel.Single));
            Assert.Equal("1.25", device.GetJsonElementByPropertyName("measurementRange__h_", ElectronicsChannel.Single));
            Assert.Equal("true", device.GetJsonElementByPropertyName("enableAlarm", ElectronicsChannel.Single));
        }
    }
}
