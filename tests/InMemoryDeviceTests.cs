using TalleZa;
using Xunit;

namespace Tests
{
    public class InMemoryDeviceTests
    {
        [Fact]
        public void ConnectsInMemoryToTheShippedDebugDescription()
        {
            var api = new EvneRexAPI("", transportProtocol: TransportProtocol.InMemory);

            Assert.True(api.Connect(false, out API_Error error));
            Assert.Equal("1.0.0", api.GetInfoDictionary(out _)["firmwareVersion"]);
            Assert.Equal(16, api.GetCommands(out _)["setStartOfFactoryRange__h_"]);
        }
    }
}
