/*
 * Simulates a device in memory: frames given to Send are answered by publishing reply bytes into
 * the shared incoming channel, and ReadExactly later cuts those chunks into the sizes the caller
 * asks for, keeping any surplus in a local buffer. The reply depends on the opcode in the first
 * byte. Keep-alives and unknown frames are echoed back. INIT and COMMAND answer with a SEND_JSON
 * header plus the text of debug.txt. STREAM_PACKET answers with a synthetic sample built from the
 * stream layout parsed out of that same file. The layout is stored only when DebugReadJson runs,
 * so an INIT or COMMAND frame has to come before the first streaming request.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;


namespace TalleZa
{
    internal class InMemoryTransport : TransportBase
    {
        /// <summary>
        /// Bytes taken from a channel chunk but not yet returned by ReadExactly; they are served
        /// before any newer chunk.
        /// </summary>
        private List<byte> _bytes = new List<byte>();
        /// <summary>
        /// Streaming packages per second. GetStreamingPackage waits 1000 / samplingRate whole
        /// milliseconds between packages, and SetStreamingSamplingRate keeps the value at least 1.
        /// </summary>
        private int samplingRate = 30;
        internal InMemoryTransport(string name = "inmem",
                                 ILogger? log = null)
        : base(name, log)
        {
            IsPortOpen = true;
        }

        public override bool OpenPort(out API_Error error, CancellationToken ct = default)
        {
            error = API_Error.NO_ERROR;
            IsPortOpen = true;
            // Opening empties both the channel and the leftover buffer, so replies queued before a
            // reopen are not read afterwards.
            ClearPortBuffers();
            return true;
        }

        public override byte[] ReadExactly(int numberOfBytes, out API_Error error)
        {
            // When the leftover bytes alone cover the request, the channel is not touched. The
            // Count > 0 test also sends a zero-byte request with an empty buffer on to the channel
            // path.
            if (_bytes.Count > 0 && _bytes.Count >= numberOfBytes)
            {
                error = API_Error.NO_ERROR;
                IEnumerable<byte> enumerable = _bytes.Take(numberOfBytes).ToArray();
                _bytes.RemoveRange(0, Math.Min(numberOfBytes, _bytes.Count));
                return enumerable.ToArray();
            }
            else
            {
                error = API_Error.NO_ERROR;
                // Only one chunk is taken per call, so the result can be shorter than
                // numberOfBytes. With an empty channel an empty array is returned and the
                // leftovers stay buffered. The error is NO_ERROR on every path.
                if (_incoming.Reader.TryRead(out ReadOnlyMemory<byte> data))
                {
                    data = _bytes.Concat(data.ToArray()).ToArray(); // bytes left over from an earlier chunk come first
                    _bytes.Clear();
                    // Example: two leftover bytes plus a 5-byte chunk with numberOfBytes 3 make 7
                    // combined bytes; the first 3 are returned and the other 4 go back into
                    // _bytes. If the combined length is equal to or below the request, everything
                    // is returned and nothing is kept.
                    if (data.Length > numberOfBytes)
                    {
                        ReadOnlyMemory<byte> result = data.Slice(0, numberOfBytes);
                        data = data.Slice(numberOfBytes, data.Length - numberOfBytes);
                        byte[] bytes = data.ToArray();
                        foreach (byte b in bytes)
                        {
                            _bytes.Add(b);
                        }
                        return result.ToArray();
                    }
                    else return data.ToArray();
                }
                else return new byte[0];
            }
        }

        /// <summary>
        /// Publishes the frame back unchanged, without the opcode handling that the synchronous
        /// Send applies.
        /// </summary>
        public override Task<API_Error> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            PublishReceived(data.ToArray());
            return Task.FromResult(API_Error.NO_ERROR);
        }
        public override API_Error Send(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            Send(data.ToArray());
            return API_Error.NO_ERROR;
        }
        /// <summary>
        /// Only the first three bytes choose the reply, and a frame shorter than three bytes gets
        /// no reply at all.
        /// </summary>
        private void Send(byte[] bytes)
        {
            if (bytes.Length < 3)
                return;
            var receivedArray = bytes.Take(3).ToArray();
            switch ((OPCode)receivedArray[0])
            {
                // A keep-alive is answered with only the first three bytes of the frame.
                case OPCode.KEEP_ALIVE:
                    PublishReceived(receivedArray);
                    break;
                case OPCode.INIT:
                case OPCode.COMMAND:
                    byte[] debugInfo1 = Encoding.ASCII.GetBytes(DebugReadJson(out var err));
                    // The header is the opcode, then the body length's low byte, then its high
                    // byte; a 300-byte file gives 0x2C, 0x01. The body follows as a separate
                    // chunk.
                    byte[] head1 = new byte[] { (byte)OPCode.SEND_JSON, (byte)(debugInfo1.Length & 0xFF), (byte)(debugInfo1.Length >> 8 & 0xFF) };
                    PublishReceived(head1);
                    PublishReceived(Encoding.ASCII.GetBytes(DebugReadJson(out err)));
                    break;
                case OPCode.SEND_JSON:
                    // The reply length is recomputed from the payload after the three header
                    // bytes, whatever length the incoming header carried, and that payload is
                    // echoed back.
                    byte[] head = new byte[] { (byte)OPCode.SEND_JSON, (byte)((bytes.Length - 3) & 0xFF), (byte)((bytes.Length - 3) >> 8 & 0xFF) };
                    PublishReceived(head);
                    PublishReceived(bytes.Skip(3).ToArray());
                    break;
                case OPCode.STREAM_PACKET:
                    // The header is published even when the sampling interval has not yet passed,
                    // then with length 0 and no body chunk after it.
                    byte[] package = GetStreamingPackage();
                    byte[] head2 = new byte[] { (byte)OPCode.STREAM_PACKET, (byte)(package.Length & 0xFF), (byte)(package.Length >> 8 & 0xFF) };
                    PublishReceived(head2);
                    if (package.Length > 0) PublishReceived(package);
                    break;
                default:
                    PublishReceived(bytes);
                    break;
            }
        }
        public override bool ClosePort(out API_Error err)
        {
            IsPortOpen = false;
            err = API_Error.NO_ERROR;
            return true;

        }
        public override void ClearPortBuffers()
        {
            while (this._incoming.Reader.TryRead(out _)) { }
            _bytes.Clear();
        }
        /// <summary>
        /// Layout of the streaming sample, keyed by field name. DebugReadJson sets it,
        /// GetStreamingPackage reads it, and it is null after a parsing failure.
        /// </summary>
        public Dictionary<string, StreamingDataPacket> streamingInfoBlock;
        public string DebugReadJson(out API_Error error)
        {
            error = API_Error.NO_ERROR;
            string assemblyPath = AppDomain.CurrentDomain.BaseDirectory;

            string jsonPath = Path.Combine(assemblyPath, "debug.txt");
            if (!File.Exists(jsonPath))
            {
                // A missing file returns an empty string and leaves streamingInfoBlock as it was.
                error = API_Error.JSON_NULL;
                return "";
            }
            string json = File.ReadAllText(jsonPath);

            try
            {
                // Any exception while building the layout ends in the catch below, for example a
                // missing StreamInfo object or a duplicate field name rejected by Dictionary.Add.
                // The JSON text is still returned in that case.
                streamingInfoBlock = GetStreamingDictionary(JsonSerializer.Deserialize<JsonObject>(json), out API_Error dictionaryError);
            }
            catch (Exception)
            {
                error = API_Error.JSON_PARSING;
                streamingInfoBlock = null;
            }

            return json;
        }

        DateTime lastPackageTime = DateTime.Now;
        int counter = 0;
        private byte[] GetStreamingPackage()
        {
            List<byte> result = new List<byte>() { };
            // Example: at the default rate of 30, 1000 / 30 is 33 in integer division, so a
            // package is built only once more than 33 ms have passed since the last one.
            int diff = (int)(DateTime.Now - lastPackageTime).TotalMilliseconds;
            if (diff > (1000 / samplingRate))
            {
                // Timestamp fields carry the elapsed milliseconds times 1000, so 40 ms elapsed
                // gives 40000.
                diff *= 1000;
                // Fields are appended in dictionary enumeration order at their natural size: 4
                // bytes for float, int and uint, 1 byte for bool, and nothing for any other type.
                foreach (StreamingDataPacket item in streamingInfoBlock.Values)
                {

                    byte[] data;
                    switch (item.t)
                    {
                        case Type floatType when floatType == typeof(float):
                            // Float fields run one ahead of integer fields: in the first package,
                            // floats hold 1 while int and uint fields hold 0.
                            float fcounter = counter + 1;
                            data = item.name.ToLower().Contains("timestamp") ? BitConverter.GetBytes((float)diff) : BitConverter.GetBytes(fcounter);
                            break;
                        case Type uintType when uintType == typeof(uint):
                            data = item.name.ToLower().Contains("timestamp") ? BitConverter.GetBytes(diff) : BitConverter.GetBytes(counter);
                            break;
                        case Type intType when intType == typeof(int):
                            data = item.name.ToLower().Contains("timestamp") ? BitConverter.GetBytes(diff) : BitConverter.GetBytes(counter);
                            break;
                        case Type boolType when boolType == typeof(bool):
                            data = new byte[] { 1 };
                            break;
                        default:
                            data = Array.Empty<byte>();
                            break;
                    }
                    result.AddRange(data);
                }
                // The clock and the counter move forward only when a package is actually built.
                lastPackageTime = DateTime.Now;
                counter++;

                return result.ToArray();
            }
            else
                return new byte[0];

        }
        public int SetStreamingSamplingRate(int rate)
        {
            // Values below 1 are raised to 1, which also keeps the division in GetStreamingPackage
            // from dividing by zero.
            samplingRate = Math.Max(rate, 1);
            return samplingRate;
        }
        public Dictionary<string, StreamingDataPacket> GetStreamingDictionary(JsonObject? _root, out API_Error error)
        {
            if (!EvneRexAPI_ErrorHandler.Check(new bool[] { _root != null }, new API_Error[] { API_Error.JSON_NULL }, out error, false).IsValid)
                return null;
            JsonObject? stream_info = _root["StreamInfo"].AsObject();
            Dictionary<string, StreamingDataPacket> typeMap = new Dictionary<string, StreamingDataPacket>();
            for (int i = 0; i < stream_info.Count; i++)
            {

                // Property names inside each entry carry the entry's 1-based position. The second
                // entry under StreamInfo must use "name2", "unit2" and "type2", or those fields
                // stay empty.
                JsonObject? node = stream_info.GetAt(i).Value.AsObject();

                if (node == null) continue;
                string name = "";
                string unit = "";
                string type = "";

                if (node.TryGetPropertyValue("name" + (i + 1).ToString(), out JsonNode? nameNode)) { name = nameNode.GetValue<string>(); };
                if (node.TryGetPropertyValue("unit" + (i + 1).ToString(), out JsonNode? unitNode)) { unit = unitNode.GetValue<string>(); };
                if (node.TryGetPropertyValue("type" + (i + 1).ToString(), out JsonNode? typeNode)) { type = typeNode.GetValue<string>(); };

                // Only the type strings float, int, uint and bool are added. Any other type,
                // including a missing one, drops the entry.
                switch (type)
                {
                    case "float":
                        StreamingDataPacket spFloat = new StreamingDataPacket()
                        {
                            name = name,
                            unit = unit,
                            t = typeof(float),
                        };
                        typeMap.Add(name, spFloat);
                        break;
                    case "int":
                        StreamingDataPacket spInt = new StreamingDataPacket()
                        {
                            name = name,
                            unit = unit,
                            t = typeof(int),
                        };
                        typeMap.Add(name, spInt);
                        break;
                    case "uint":
                        StreamingDataPacket spUInt = new StreamingDataPacket()
                        {
                            name = name,
                            unit = unit,
                            t = typeof(uint),
                        };
                        typeMap.Add(name, spUInt);
                        break;
                    case "bool":
                        StreamingDataPacket spBool = new StreamingDataPacket()
                        {
                            name = name,
                            unit = unit,
                            t = typeof(bool),
                        };
                        typeMap.Add(name, spBool);
                        break;
                    default: break;
                }
            }
            return typeMap;
        }
    }
}
