// Example of both libraries: EvneRexAPI talks to a controller (or the device stand-in) over brasaRo,
// LivePlottingViewModel plots what it streams, and two native exports of EvneRexAPI_DLL are called as a native program calls them.
// Usage: Example <Serial|TCP|InMemory> [port]   for example: Example Serial COM7, Example TCP 127.0.0.1:5020, Example InMemory
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using eddyPlotting.Core;
using LiveChartsCore.SkiaSharpView;
using TalleZa;

[assembly: DisableRuntimeMarshalling]

// args[0] is required. A missing argument throws IndexOutOfRangeException, and a name that is not
// a TransportProtocol member throws ArgumentException. Case is ignored, so "tcp" also works.
var transport = Enum.Parse<TransportProtocol>(args[0], ignoreCase: true);
var packets = Channel.CreateUnbounded<Packet>();
// With no second argument the port is an empty string, as for InMemory.
var api = new EvneRexAPI(args.Length > 1 ? args[1] : "", packets, 8, false, transport, CommunicationProtocol.brasaRo);
if (!api.Connect(false, out API_Error error))
{
    Console.WriteLine("Connect failed: " + error);
    return 1;
}

foreach (var (name, value) in api.GetInfoDictionary(out _))
    Console.WriteLine($"Info {name}: {value}");
foreach (var (name, code) in api.GetCommands(out _))
    Console.WriteLine($"Command {name}: {code}");
foreach (Setting setting in api.GetSettings(out _))
    Console.WriteLine(setting);

Console.WriteLine("SendCommand(setStartOfRange): " + api.SendCommand("setStartOfRange"));
api.UpdateSingularSetting("alarmThreshold", [0.8]);
Console.WriteLine($"SendJson: {api.SendJson()}, alarmThreshold is now {api.GetJsonElementByPropertyName("alarmThreshold", ElectronicsChannel.Single)}");

// Stream for about a second, then turn each packet into a point as the StreamInfo lays it out
StreamingDataPacket[] layout = api.GetStreamingDictionary(out _).Values.ToArray();
api.SetStreamingSamplingRate(20);
api.StartStreaming((_, _) => Console.WriteLine("Streaming stopped"), out _);
Thread.Sleep(1000);
api.StopStreaming();

var points = Channel.CreateUnbounded<StreamingPoint>();
while (packets.Reader.TryRead(out Packet packet))
{
    var point = new StreamingPoint();
    int offset = 0;
    foreach (StreamingDataPacket entry in layout)
    {
        // The entry's type sets the width: bool takes 1 byte, everything else 4. Any type other
        // than bool, float or int is read as uint. For example, a layout of a uint timestamp and a
        // float gives offsets 0 and 4 and an 8-byte packet.
        double value = entry.t == typeof(bool) ? packet.content[offset]
                     : entry.t == typeof(float) ? (double)BitConverter.ToSingle(packet.content, offset)
                     : entry.t == typeof(int) ? BitConverter.ToInt32(packet.content, offset)
                     : BitConverter.ToUInt32(packet.content, offset);
        offset += entry.t == typeof(bool) ? 1 : 4;
        // Every entry whose name does not contain "timestamp" overwrites measuredValue, so only
        // the last one is kept.
        if (entry.name.ToLower().Contains("timestamp")) point.timestamp = value; else point.measuredValue = value;
    }
    points.Writer.TryWrite(point);
}

var plot = new LivePlottingViewModel(TimeStampDivider.Microseconds, TimingMode.TimeSinceLastPackage) { IsReading = true };
Task reading = Task.Run(() => plot.ReadData(points.Reader));
// The points writer is never completed, so IsReading is cleared only after the reader has emptied
// the channel.
SpinWait.SpinUntil(() => points.Reader.Count == 0);
plot.IsReading = false;
reading.Wait();
foreach (StreamingPoint point in ((LineSeries<StreamingPoint>)plot.Series[0]).Values!)
    Console.WriteLine($"Plotted at {point.timestamp:F3} s: {point.measuredValue:F3}");

Console.WriteLine("ClosePort: " + api.ClosePort(DisconnectReason.ManualDisconnect));

// As a native program would: the exports address the controller by COM port number (the stand-in on COM7)
unsafe
{
    delegate* unmanaged<int, byte*, int, int> getSerialNumber = &EvneRexAPI_DLL.GetSerialNumber;
    delegate* unmanaged<int, float, bool> setCarrierAmplitude = &EvneRexAPI_DLL.SetCarrierAmplitude;
    byte* buffer = stackalloc byte[64];
    // 7 is the COM port number. A negative result is printed as a number, and any other result is
    // the count of UTF-8 bytes written into the 64-byte buffer.
    int length = getSerialNumber(7, buffer, 64);
    Console.WriteLine("GetSerialNumber(7): " + (length < 0 ? length.ToString() : Encoding.UTF8.GetString(buffer, length)));
    Console.WriteLine("SetCarrierAmplitude(7, 2.5): " + setCarrierAmplitude(7, 2.5f));
}
return 0;
