// Plain stand-in for an eddy-current sensor controller (the device that the TalleZa APIs talk to), not the device's firmware.
// It loads a JSON description (by default the debug.txt beside it) and answers brasaRo frames
// [opcode, length low byte, length high byte, payload] on a pseudo-terminal (--serial NAME) or on 127.0.0.1 (--tcp PORT),
// or Modbus RTU frames on its pseudo-terminal (--serial NAME --modbus). It prints one line per request.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using FluentModbus;
using Microsoft.Win32.SafeHandles;

namespace DeviceStandIn
{
    public static class DeviceStandIn
    {
        private const byte INIT = 1, SEND_JSON = 2, COMMAND = 5, DENY = 6, KEEP_ALIVE = 7, STREAM_PACKET = 8, CLOSE = 0xFF;
        private const int O_RDWR = 2, O_NOCTTY = 0x100;

        private static string _description = "";
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static TimeSpan _lastPacket;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);

        public static int Main(string[] args)
        {
            string descriptionPath = Path.Combine(AppContext.BaseDirectory, "debug.txt");
            string? serialName = null;
            int tcpPort = 0;
            bool modbus = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--serial": serialName = args[++i]; break;
                    case "--tcp": tcpPort = int.Parse(args[++i]); break;
                    case "--modbus": modbus = true; break;
                    case "--description": descriptionPath = args[++i]; break;
                    default:
                        Console.Error.WriteLine("usage: DeviceStandIn (--serial NAME [--modbus] | --tcp PORT) [--description FILE]");
                        return 2;
                }
            }
            _description = JsonNode.Parse(File.ReadAllText(descriptionPath))!.ToJsonString();

            if (serialName != null)
            {
                using FileStream master = OpenPseudoTerminal(serialName, out SafeFileHandle slave);
                Console.WriteLine($"Device stand-in on {serialName} ({(modbus ? "Modbus RTU" : "brasaRo")})");
                if (modbus) ServeModbus(master); else ServeBrasaRo(master);
                slave.Dispose();
            }
            else if (tcpPort > 0)
            {
                var listener = new TcpListener(IPAddress.Loopback, tcpPort);
                listener.Start();
                Console.WriteLine($"Device stand-in on 127.0.0.1:{tcpPort} (brasaRo)");
                while (true)
                {
                    using TcpClient client = listener.AcceptTcpClient();
                    try { ServeBrasaRo(client.GetStream()); }
                    catch (IOException) { }
                    Console.WriteLine("Client left");
                }
            }
            return 0;
        }

        /// <summary>
        /// Creates a pseudo-terminal, links its slave as <paramref name="name"/> and keeps a handle on the slave,
        /// so that reads on the master don't fail while a client closes and reopens the port
        /// </summary>
        private static FileStream OpenPseudoTerminal(string name, out SafeFileHandle slave)
        {
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal: error " + Marshal.GetLastPInvokeError());
            string slavePath = Marshal.PtrToStringAnsi(ptsname(master))!;
            slave = File.OpenHandle(slavePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            File.Delete(name);
            File.CreateSymbolicLink(name, slavePath);
            return new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 0);
        }

        /// <summary>
        /// Answers brasaRo requests until the stream ends
        /// </summary>
        private static void ServeBrasaRo(Stream stream)
        {
            byte[] header = new byte[3];
            while (true)
            {
                stream.ReadExactly(header);
                byte[] payload = new byte[header[1] | header[2] << 8];
                stream.ReadExactly(payload);
                byte[]? reply = Answer(header[0], payload);
                Console.WriteLine($"brasaRo opcode {header[0]} with {payload.Length} bytes [{Convert.ToHexString(payload.Take(5).ToArray())}] -> "
                                  + (reply == null ? "no reply" : $"opcode {reply[0]} with {reply.Length - 3} bytes"));
                if (reply != null)
                {
                    stream.Write(reply);
                    stream.Flush();
                }
            }
        }

        private static byte[]? Answer(byte opcode, byte[] payload)
        {
            switch (opcode)
            {
                case KEEP_ALIVE:
                    return [KEEP_ALIVE, 1, 0];
                case INIT:
                    return Frame(SEND_JSON, Encoding.ASCII.GetBytes(_description));
                case COMMAND:
                    bool known = payload.Length > 0 && JsonNode.Parse(_description)!.AsObject()
                        .Where(section => section.Key.StartsWith("Commands"))
                        .Any(section => section.Value!.AsObject().Any(command => (double)command.Value! == payload[0]));
                    return known ? Frame(SEND_JSON, Encoding.ASCII.GetBytes(_description)) : [DENY, 0, 0];
                case SEND_JSON:
                    if (payload.Length > 0)
                    {
                        try { _description = JsonNode.Parse(payload)!.AsObject().ToJsonString(); }
                        catch (Exception) { return [DENY, 0, 0]; }
                    }
                    return Frame(SEND_JSON, Encoding.ASCII.GetBytes(_description));
                case STREAM_PACKET:
                    return Frame(STREAM_PACKET, StreamPacket());
                case CLOSE:
                    return null;
                default:
                    return [DENY, 0, 0];
            }
        }

        private static byte[] Frame(byte opcode, byte[] payload)
            => [opcode, (byte)payload.Length, (byte)(payload.Length >> 8), .. payload];

        /// <summary>
        /// One value per StreamInfo entry, in order: the microseconds since the previous packet for a timestamp, else a value that changes with time
        /// </summary>
        private static byte[] StreamPacket()
        {
            TimeSpan now = Clock.Elapsed;
            uint micros = (uint)(now - _lastPacket).TotalMicroseconds;
            _lastPacket = now;
            double wave = 5 + 5 * Math.Sin(now.TotalSeconds);

            JsonObject streamInfo = JsonNode.Parse(_description)!["StreamInfo"]!.AsObject();
            var packet = new List<byte>();
            for (int i = 0; i < streamInfo.Count; i++)
            {
                JsonNode entry = streamInfo.GetAt(i).Value!;
                bool isTimestamp = ((string?)entry["name" + (i + 1)] ?? "").ToLower().Contains("timestamp");
                packet.AddRange((string?)entry["type" + (i + 1)] switch
                {
                    "uint" => BitConverter.GetBytes(isTimestamp ? micros : (uint)(wave * 1000)),
                    "int" => BitConverter.GetBytes(isTimestamp ? (int)micros : (int)(wave * 1000)),
                    "float" => BitConverter.GetBytes(isTimestamp ? micros : (float)wave),
                    "bool" => [(byte)(wave > 5 ? 1 : 0)],
                    _ => [],
                });
            }
            return packet.ToArray();
        }

        /// <summary>
        /// Reads Modbus RTU frames, keeps what is written to its registers and coils and answers requests to unit 1
        /// </summary>
        private static void ServeModbus(Stream stream)
        {
            byte[] registers = new byte[0x20000];
            bool[] coils = new bool[0x10000];
            while (true)
            {
                byte[] head = new byte[6];
                stream.ReadExactly(head);
                byte unit = head[0], function = head[1];
                int address = head[2] << 8 | head[3], count = head[4] << 8 | head[5];
                byte[] body = new byte[function switch { 15 => 1 + (count + 7) / 8, 16 => 1 + count * 2, _ => 0 } + 2];
                stream.ReadExactly(body);
                if (!ModbusCrc.IsValid([.. head, .. body]))
                {
                    Console.WriteLine($"Modbus frame with a wrong CRC dropped: unit {unit} function {function}");
                    continue;
                }
                byte[] data = function is 5 or 6 ? head[4..] : body.Length > 2 ? body[1..^2] : [];
                Console.WriteLine($"Modbus unit {unit} function {function} address {address} count {(function is 5 or 6 ? 1 : count)} data {Convert.ToHexString(data)}");

                bool legalAddress = function is 5 or 6 || address + count <= 0x10000;
                // Writes are stored whatever unit the frame names, and only unit 1 gets a reply. A
                // Modbus RTU server that follows the standard acts only on frames for its own
                // address or for broadcast address 0.
                switch (legalAddress ? function : 0)
                {
                    case 5: coils[address] = head[4] == 0xFF; break;
                    case 6:
                    case 16: data.CopyTo(registers, 2 * address); break;
                    case 15:
                        for (int i = 0; i < count; i++)
                            coils[address + i] = (data[i / 8] >> (i % 8) & 1) == 1;
                        break;
                }
                if (unit != 1)
                    continue;

                byte[] reply = !legalAddress ? [unit, (byte)(function | 0x80), 2] : function switch
                {
                    1 or 2 => [unit, function, (byte)((count + 7) / 8), .. Pack(coils.AsSpan(address, count))],
                    3 or 4 => [unit, function, (byte)(2 * count), .. registers.AsSpan(2 * address, 2 * count)],
                    5 or 6 or 15 or 16 => head,
                    _ => [unit, (byte)(function | 0x80), 1],
                };
                stream.Write(ModbusCrc.Append(reply));
                stream.Flush();
            }
        }

        private static byte[] Pack(ReadOnlySpan<bool> bits)
        {
            byte[] packed = new byte[(bits.Length + 7) / 8];
            for (int i = 0; i < bits.Length; i++)
                if (bits[i]) packed[i / 8] |= (byte)(1 << (i % 8));
            return packed;
        }
    }
}
