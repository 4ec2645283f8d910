using TalleZa;
using Xunit;

namespace Tests
{
    public class DeviceConnectionTests : IDisposable
    {
        private readonly StandIn _device = new("--serial", "COM_connect");

        public void Dispose() => _device.Dispose();

        [Fact]
        public void ConnectsOverSerialAndReadsTheDescription()
        {
            var api = new EvneRexAPI("COM_connect");

            Assert.True(api.Connect(false, out API_Error error));
            Assert.Equal(API_Error.NO_ERROR, error);
            Assert.Equal("EVX-0001", api.GetInfoDictionary(out _)["serialNumber"]);
            Assert.Equal(1.5, api.GetSettings(out _).Single(s => s.Name == "carrierAmplitude_Vrms_").SelectedItem);
            Assert.Equal(API_Error.NO_ERROR, api.ClosePort(DisconnectReason.ManualDisconnect));
        }
    }
}
