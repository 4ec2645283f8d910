using System.Runtime.CompilerServices;
using System.Text;
using TalleZa;
using Xunit;

// The exports take and return a one-byte bool, as EvneRexAPI_DLL does with runtime marshalling disabled
[assembly: DisableRuntimeMarshalling]

namespace Tests
{
    /// <summary>
    /// The native exports, called through unmanaged function pointers as a native program calls them
    /// </summary>
    public unsafe class EvneRexDllTests : IDisposable
    {
        private const int Port = 71;
        private readonly StandIn _device = new("--serial", "COM" + Port);

        public void Dispose() => _device.Dispose();

        [Fact]
        public void StringGettersFillTheBufferOrSayTheLengthNeeded()
        {
            delegate* unmanaged[Cdecl]<int, byte*, int, int> getFirmwareVersion = &EvneRexAPI_DLL.GetFirmwareVersion;
            delegate* unmanaged<int, byte*, int, int> getSerialNumber = &EvneRexAPI_DLL.GetSerialNumber;
            byte* buffer = stackalloc byte[32];

            // The result is the number of bytes written, followed by a zero byte. When the buffer
            // is too small, the result is the size needed including that zero: 9 is the 8 bytes of
            // "EVX-0001", the serial number DeviceConnectionTests reads from the same default
            // description, plus the zero.
            Assert.Equal(5, getFirmwareVersion(Port, buffer, 32));
            Assert.Equal("1.0.0", Encoding.UTF8.GetString(buffer, 5));
            Assert.Equal(0, buffer[5]);
            Assert.Equal(9, getSerialNumber(Port, buffer, 4));
        }

        [Fact]
        public void ValuesSetAreReadBackThroughANewConnection()
        {
            delegate* unmanaged<int, bool> getLinearisation = &EvneRexAPI_DLL.GetSensorLinearisationEnabled;
            delegate* unmanaged<int, bool, bool> setLinearisation = &EvneRexAPI_DLL.SetSensorLinearisationEnabled;
            delegate* unmanaged<int, float> getAmplitude = &EvneRexAPI_DLL.GetCarrierAmplitude;
            delegate* unmanaged<int, float, bool> setAmplitude = &EvneRexAPI_DLL.SetCarrierAmplitude;
            delegate* unmanaged<int, float, float, bool> setRange = &EvneRexAPI_DLL.SetOutputRangeCurrent;
            delegate* unmanaged<int, byte*, int, int> getRange = &EvneRexAPI_DLL.GetOutputRangeCurrent;

            Assert.False(getLinearisation(Port));
            Assert.True(setLinearisation(Port, true));
            Assert.True(getLinearisation(Port));

            Assert.Equal(1.5f, getAmplitude(Port));
            Assert.True(setAmplitude(Port, 2.5f));
            Assert.Equal(2.5f, getAmplitude(Port));

            byte* range = stackalloc byte[8];
            // The range is two floats, so a 4-byte buffer gets back 8, the size needed; with 8
            // bytes the floats 2.5 and 22 are read in place.
            Assert.Equal(8, getRange(Port, range, 4));
            Assert.True(setRange(Port, 2.5f, 22));
            Assert.Equal(8, getRange(Port, range, 8));
            Assert.Equal([2.5f, 22], new[] { ((float*)range)[0], ((float*)range)[1] });
        }

        [Fact]
        public void CommandExportsSendTheirCommands()
        {
            delegate* unmanaged<int, bool> factoryReset = &EvneRexAPI_DLL.CommandFactoryReset;
            delegate* unmanaged<int, bool> startCalibration = &EvneRexAPI_DLL.CommandStartCalibration;
            delegate* unmanaged<int, float, bool> setCalibrationPoint = &EvneRexAPI_DLL.CommandSetCalibrationPoint;
            delegate* unmanaged<int, bool> stopCalibration = &EvneRexAPI_DLL.CommandStopCalibration;

            Assert.True(factoryReset(Port));
            Assert.True(startCalibration(Port));
            // 2.0f is 00 00 00 40 in little-endian order, so this command's payload is the byte 05
            // followed by those four bytes, which is the token [0500000040] below.
            Assert.True(setCalibrationPoint(Port, 2));
            Assert.True(stopCalibration(Port));

            Assert.True(_device.Saw("brasaRo opcode 5 with 1 bytes [06]"));
            string[] commands = _device.Lines.Where(line => line.StartsWith("brasaRo opcode 5 ")).ToArray();
            Assert.Equal(["[07]", "[04]", "[0500000040]", "[06]"], commands.Select(line => line.Split(' ')[6]));
        }

        [Fact]
        public void AReadThatFailsAfterConnectingStillClosesThePort()
        {
            delegate* unmanaged<int, float> getAmplitude = &EvneRexAPI_DLL.GetCarrierAmplitude;
            using var twoChannels = new StandIn("--serial", "COM72", "--description", Path.Combine(AppContext.BaseDirectory, "TwoChannels.json"));

            Assert.Equal(float.NaN, getAmplitude(72));
            Assert.True(twoChannels.Saw("brasaRo opcode 255"));
        }

        [Fact]
        public void WithoutADeviceTheExportsGiveTheirFailureValues()
        {
            delegate* unmanaged<int, byte*, int, int> getMacAddress = &EvneRexAPI_DLL.GetMacAddress;
            delegate* unmanaged<int, bool> getAlarmEnabled = &EvneRexAPI_DLL.GetAlarmEnabled;
            delegate* unmanaged<int, float> getAlarmThreshold = &EvneRexAPI_DLL.GetAlarmThreshold;
            delegate* unmanaged<int, bool> setStartOfRange = &EvneRexAPI_DLL.CommandSetStartOfRange;
            byte* buffer = stackalloc byte[32];
            // Filling the buffer with 'x' first shows that the failing export still writes a zero
            // byte at its start.
            new Span<byte>(buffer, 32).Fill((byte)'x');

            Assert.Equal(-1, getMacAddress(79, buffer, 32));
            Assert.Equal(0, buffer[0]);
            Assert.False(getAlarmEnabled(79));
            Assert.Equal(float.NaN, getAlarmThreshold(79));
            Assert.False(setStartOfRange(79));
        }
    }
}
