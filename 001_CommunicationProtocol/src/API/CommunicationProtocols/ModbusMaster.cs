/*
 * Drives a device over Modbus RTU through a FluentModbus ModbusRtuClient that the constructor
 * opens at 9600 baud, no parity and one stop bit. Each request is a ModbusPackage routed through
 * ProcessCommand, which maps its function code to one client call; SendModbusCommand wraps that
 * call with logging and rethrows. The ICommunicationProtocol builders return no frames: they
 * perform their writes at once, the opcode first and the payload second, and hand back empty
 * memory. ParseHeader reads an opcode and a little-endian length from a response array, while
 * CompleteCommand, CRC and ProcessResponse build and read packed 5-byte command frames by hand,
 * apart from the client.
 */
using FluentModbus;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;

namespace TalleZa
{
    internal class ModbusMaster : ICommunicationProtocol
    {
        /// <summary>
        /// Maps each request opcode to the opcode expected in reply; every entry here maps an
        /// opcode to itself.
        /// </summary>
        public Dictionary<OPCode, OPCode> RequestResponses { get; } = new()
        {
            { OPCode.COMMAND, OPCode.COMMAND },
            { OPCode.SEND_JSON, OPCode.SEND_JSON },
            { OPCode.ACCEPT, OPCode.ACCEPT },
            { OPCode.KEEP_ALIVE, OPCode.KEEP_ALIVE },
        };
        /// <summary>
        /// Optional; when null, SendModbusCommand only writes its console message.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// Slave address placed in byte 0 of frames built by CompleteCommand; the constructor sets
        /// it to 1.
        /// </summary>
        private byte _deviceAdress;
        private ModbusRtuClient _client;
        private readonly string _portName;

        /// <summary>
        /// The serial port is opened during construction, so an exception from Connect leaves the
        /// constructor.
        /// </summary>
        internal ModbusMaster(string portName, Microsoft.Extensions.Logging.ILogger log = null)
        {
            _logger = log;
            _deviceAdress = 0x1;
            _portName = portName;
            EstablishConnection();
        }

        /// <summary>
        /// Pack = 1 gives a 5-byte layout with no padding: function code at offset 0, address at 1
        /// and value at 3, with the 16-bit fields in host byte order until CompleteCommand swaps
        /// them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Write_Single_Register
        {
            public byte functionCode;
            public UInt16 address;
            public UInt16 value;
            
            /// <summary>
            /// Runs only for new Write_Single_Register(); default(Write_Single_Register) leaves
            /// functionCode at 0.
            /// </summary>
            public Write_Single_Register()
            {
                address = 0x0;
                value = 0x0;
                functionCode = (byte)ModbusFunctionCode.WriteSingleRegister;
            }
        }

        /// <summary>
        /// Same packed 5-byte layout as Write_Single_Register but with no defaults; ProcessResponse
        /// overlays it on received bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Modbus_Command
        {
            public byte functionCode;
            public UInt16 address;
            public UInt16 value;
        }
        /// <summary>
        /// This function sends a ModbusPackage and returns the received data
        /// </summary>
        /// <param name="modbusPackage"></param>
        /// <returns>A Span with the received data</returns>
        private Span<byte> SendModbusCommand(ModbusPackage modbusPackage)
        {
            // A client exception is logged when a logger is set, noted on the console and rethrown
            // with its stack trace intact, so callers still see the failure.
            try
            {
                return ProcessCommand(modbusPackage);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.Message);
                Console.WriteLine("Error during ProcessCommand");
                throw;
            }
        }   

        /// <summary>
        /// Reads return the client's response bytes; writes and function codes without a case
        /// return an empty span, because null converts to a default Span.
        /// </summary>
        private Span<byte> ProcessCommand(ModbusPackage modbusPackage)
        {
            switch (modbusPackage.mfc)
            {
                // Read branches pass unitIdentifier, startingAddress and quantity through from the
                // package.
                case ModbusFunctionCode.ReadCoils:
                    return _client.ReadCoils(modbusPackage.unitIdentifier, modbusPackage.startingAddress, modbusPackage.quantity);
                case ModbusFunctionCode.ReadDiscreteInputs:
                    return _client.ReadDiscreteInputs(modbusPackage.unitIdentifier, modbusPackage.startingAddress, modbusPackage.quantity);
                case ModbusFunctionCode.ReadHoldingRegisters:
                    return _client.ReadHoldingRegisters<byte>(modbusPackage.unitIdentifier, modbusPackage.startingAddress, modbusPackage.quantity);
                case ModbusFunctionCode.ReadInputRegisters:
                    return _client.ReadInputRegisters(modbusPackage.unitIdentifier, modbusPackage.startingAddress, (ushort)modbusPackage.quantity);
                case ModbusFunctionCode.WriteSingleCoil:
                    // Convert.ToBoolean treats any nonzero first byte as on; an empty data array
                    // throws here.
                    bool bit = Convert.ToBoolean(modbusPackage.data[0]);
                    // All write branches send to unit 0x00, which Modbus treats as broadcast;
                    // unitIdentifier is read only by the read branches.
                    _client.WriteSingleCoil(0x00, modbusPackage.startingAddress, bit);
                    return null;
                case ModbusFunctionCode.WriteSingleRegister:
                    _client.WriteSingleRegister(0x00, modbusPackage.startingAddress, modbusPackage.data);
                    return null;
                case ModbusFunctionCode.WriteMultipleCoils: 
                    // Each byte becomes one coil, 0 off and anything else on, so [1, 0, 5] writes
                    // on, off, on.
                    _client.WriteMultipleCoils(0x00, modbusPackage.startingAddress, modbusPackage.data.Select(b => b != 0).ToArray());
                    return null;
                case ModbusFunctionCode.WriteMultipleRegisters:
                    // The data bytes go out as given; no write branch reads the quantity field.
                    _client.WriteMultipleRegisters<byte>(0x00, modbusPackage.startingAddress, modbusPackage.data);
                    return null;
                default:
                    break;
            }

            // Reached by function codes with no case; nothing is sent on the bus.
            return null;
        }

        /// <summary>
        /// MemberNotNull tells the compiler _client is set on return. Each call builds a new client
        /// with fixed serial settings, so calling it after TerminateConnection reconnects.
        /// </summary>
        [MemberNotNull(nameof(_client))]
        public bool EstablishConnection()
        {
            _client = new ModbusRtuClient
            {
                BaudRate = 9600,
                Parity = Parity.None,
                StopBits = StopBits.One,
            };

            _client.Connect(_portName);
            return _client.IsConnected;
        }

        /// <summary>
        /// Writes the opcode as one byte starting at address 1 immediately and returns empty
        /// memory, so callers get neither a package nor a reply from the result.
        /// </summary>
        public ReadOnlyMemory<byte> CreateOPCodePackage(OPCode opc)
        {
            ModbusPackage mp = new ModbusPackage
            {
                mfc = ModbusFunctionCode.WriteMultipleRegisters,
                startingAddress = 0x1,
                data = [(byte)opc],
            };
            SendModbusCommand(mp);
            return null;
        }

        /// <summary>
        /// Reads quantity input registers of unit 1 starting at address 1; bus exceptions propagate
        /// after SendModbusCommand logs them.
        /// </summary>
        public Span<byte> ReadFromInputRegisters(int quantity)
        {
            ModbusPackage mp = new()
            {
                mfc = ModbusFunctionCode.ReadInputRegisters,
                unitIdentifier = 0x01,
                startingAddress = 0x0001,
                quantity = quantity
            };
            return SendModbusCommand(mp);
        }

        /// <summary>
        /// Like ReadHoldingRegisters and ReadDiscreteInputs, reads a single item of unit 1 at
        /// address 1.
        /// </summary>
        public Span<byte> ReadFromCoils()
        {
            ModbusPackage mp = new ModbusPackage
            {
                mfc = ModbusFunctionCode.ReadCoils,
                unitIdentifier = 0x01,
                startingAddress = 0x0001,
                quantity = 0x001,
            };
            return SendModbusCommand(mp);
        }

        public Span<byte> ReadHoldingRegisters()
        {
            ModbusPackage mp = new ModbusPackage
            {
                mfc = ModbusFunctionCode.ReadHoldingRegisters,
                unitIdentifier = 0x1,
                startingAddress = 0x0001,
                quantity = 0x001,
            };
            return SendModbusCommand(mp);
        }
        public Span<byte> ReadDiscreteInputs()
        {
            ModbusPackage mp = new()
            {
                mfc = ModbusFunctionCode.ReadDiscreteInputs,
                unitIdentifier = 0x01,
                startingAddress = 0x0001,
                quantity = 0x001,
            };
            return SendModbusCommand(mp);
        }

        /// <summary>
        /// Announces the command by writing OPCode.COMMAND to address 1, then writes the command
        /// byte to address 0x10.
        /// </summary>
        public ReadOnlyMemory<byte> CreateCommandPackage(byte command)
        {
            ModbusPackage mp = new ModbusPackage
            {
                mfc = ModbusFunctionCode.WriteMultipleRegisters,
                startingAddress = 0x10,
                data = [command],
                quantity = 1,
            };
            return CreateCommandPackage(mp);
        }

        public ReadOnlyMemory<byte> CreateCommandPackage(byte command, float value)
        {
            // Payload is the command byte followed by the float's four bytes in host order, e.g.
            // 1.0f on a little-endian host gives [command, 00, 00, 80, 3F]; it goes to address 1,
            // the same address that has just taken the opcode.
            ModbusPackage mp = new ModbusPackage
            {
                mfc = ModbusFunctionCode.WriteMultipleRegisters,
                startingAddress = 0x1,
                data = [command, .. BitConverter.GetBytes(value)],
                quantity = 5,
            };
            return CreateCommandPackage(mp);
        }
        /// <summary>
        /// The opcode write comes before the payload write, and the returned value is the empty
        /// result of CreateOPCodePackage.
        /// </summary>
        private ReadOnlyMemory<byte> CreateCommandPackage(ModbusPackage mp)
        {
            var answer = CreateOPCodePackage(OPCode.COMMAND);
            SendModbusCommand(mp);
            return answer;
        }
        public ReadOnlyMemory<byte> SendJson(byte[] json)
        {
            ModbusPackage mp = new ModbusPackage
            {
                mfc = ModbusFunctionCode.WriteMultipleRegisters,
                startingAddress = 1,
                data = json,
                quantity = json.Length,
            };
            // Calls ProcessCommand directly, so a failure here propagates without the log entry
            // that SendModbusCommand adds.
            ProcessCommand(mp);
            return null;
        }

        public ReadOnlyMemory<byte> CreateJSONPackage(byte[] json)
        {
            // Announces SEND_JSON at address 1 before writing the JSON bytes, which also start at
            // address 1.
            var answer = CreateOPCodePackage(OPCode.SEND_JSON);
            SendJson(json);
            return answer;
        }

        /// <summary>
        /// This function checks the opcode in the first byte of the header
        /// </summary>
        /// <param name="response">read answer</param>
        /// <returns>true if the response signals success</returns>
        public bool ParseHeader(byte[] response, out int lengthOfJSON)
        {
            // Stays -1 for unknown opcodes and for SEND_JSON replies too short to carry a length.
            lengthOfJSON = -1;

            // An empty response throws IndexOutOfRangeException here, since byte 0 is read
            // unchecked.
            switch ((OPCode)response[0])
            {
                case OPCode.SEND_JSON:
                    lengthOfJSON = CheckACK(response, out API_Error error);
                    // Succeeds only when the length is positive and no error came back, e.g.
                    // [SEND_JSON, 0x10, 0x00] gives 16 and true, [SEND_JSON, 0, 0] gives 0 and
                    // false.
                    return lengthOfJSON > 0 && error == API_Error.NO_ERROR;
                // ACCEPT and DENY carry no payload, so both report length 0 and differ only in the
                // returned flag.
                case OPCode.ACCEPT:
                    lengthOfJSON = 0;
                    return true;
                case OPCode.DENY:
                    lengthOfJSON = 0;
                    return false;
                default:
                    return false;
            }
        }

        private int CheckACK(byte[] data, out API_Error error)
        {
            // Needs at least three bytes, the opcode plus two length bytes; with fewer, -1 is
            // returned.
            ValidationResult vr = EvneRexAPI_ErrorHandler.Check([data.Length > 2], [API_Error.WRONG_PARAMETER], out error);
            if (!vr.IsValid)
                return -1;

            // Byte 2 is the high byte and byte 1 the low, so 0x34 followed by 0x12 gives 0x1234 =
            // 4660.
            return (data[2] & 0xFF) << 8 | (data[1] & 0xFF);
        }

        /// <summary>
        /// Disposes the client and returns true regardless; a later EstablishConnection creates a
        /// fresh client.
        /// </summary>
        public bool TerminateConnection()
        {
            _client.Dispose();
            return true; 
        }

        /// <summary>
        /// Builds an 8-byte RTU frame of address, function code, register address, value and CRC,
        /// e.g. address 1, function 6, register 0x0001 and value 0x0005 give 01 06 00 01 00 05
        /// followed by two CRC bytes.
        /// </summary>
        private byte[] CompleteCommand(Write_Single_Register wsr)
        {
            byte[] returnBytes = new byte[8];

            returnBytes[0] = _deviceAdress;

            // Copies the five packed struct bytes to offsets 1 to 5 in host byte order.
            MemoryMarshal.Write<Write_Single_Register>(returnBytes.AsSpan(1), in wsr);

            // Puts each 16-bit field high byte first, as Modbus sends registers, on a
            // little-endian host; this must happen before the CRC is computed over the bytes.
            FlipBytes(returnBytes, 2, 3);
            FlipBytes(returnBytes, 4, 5);

            // The CRC covers only the first 6 bytes; BitConverter yields the low byte first on
            // little-endian hosts, the order RTU frames carry it in.
            byte[] crc = CRC(returnBytes, 6);
            returnBytes[6] = crc[0];
            returnBytes[7] = crc[1];

            return returnBytes;
        }

        private Modbus_Command ProcessResponse(ReadOnlyMemory<byte> response)
        {
            Modbus_Command returnValue;

            // Reinterprets the first 5 bytes of the response as a Modbus_Command in host byte
            // order with no swap; fewer than 5 bytes makes MemoryMarshal.Read throw.
            returnValue = MemoryMarshal.Read<Modbus_Command>(response.Span);

            return returnValue;
        }

        /// <summary>
        /// Swaps the two entries of the array in place.
        /// </summary>
        private void FlipBytes(byte[] bytes, int a, int b)
        {
            byte swap = bytes[a];
            bytes[a] = bytes[b];
            bytes[b] = swap;
        }

        /// <summary>
        /// Modbus CRC-16: starts at 0xFFFF and, for each byte, XORs it into the low bits, then
        /// shifts right eight times, XORing 0xA001 whenever the bit shifted out was 1.
        /// </summary>
        private byte[] CRC(byte[] input, int length)
        {
            UInt16 crcFull = 0xFFFF;

            for (int i = 0; i < length; i++)
            {
                Byte currByte = input[i];
                crcFull = (UInt16)(crcFull ^ currByte);
                for (int j = 0; j < 8; j++)
                {
                    if ((crcFull & 0x0001) > 0)
                    {
                        crcFull = (UInt16)(crcFull >> 1);
                        crcFull = (UInt16)(crcFull ^ 0xA001);
                    }
                    else
                    {
                        crcFull = (UInt16)(crcFull >> 1);
                    }
                }

            }
            // The two CRC bytes come back in host byte order.
            return BitConverter.GetBytes(crcFull);
        }
    }
}
