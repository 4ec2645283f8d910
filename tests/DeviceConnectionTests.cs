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

        [Fact]
        public void ADescriptionThatCannotBeReadFailsTheConnect()
        {
            string description = Path.GetTempFileName();
            File.WriteAllText(description, "{\"Info\": {}, \"Commands\": {\"reset\": \"now\"}, \"Settings\": {\"a\": 1}, \"Linearisation__h_\": {\"b\": 2}, \"StreamInfo\": {}}");
            using var device = new StandIn("--serial", "COM_unreadable", "--description", description);

            var api = new EvneRexAPI("COM_unreadable");
            Assert.False(api.Connect(false, out API_Error error));
            Assert.Equal(API_Error.COMMAND_MALFORMED, error);
            api.ClosePort(DisconnectReason.ManualDisconnect);

            var stm = new STM_API("COM_unreadable", CommunicationProtocol.brasaRo, TransportProtocol.Serial);
            // OpenPort succeeds on the same port, so the Connect failure below comes from the
            // description and not from reaching the device.
            Assert.Equal(API_Error.NO_ERROR, stm.OpenPort(out _));
            Assert.False(stm.Connect(false, out error));
            Assert.Equal(API_Error.COMMAND_MALFORMED, error);
            File.Delete(description);
        }
    }
}
