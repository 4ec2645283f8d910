// Stand-in for the FluentModbus package, which no registry here serves.
// It holds only the members that TalleZa calls, and speaks Modbus RTU on a System.IO.Ports serial port.
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace FluentModbus
{
    /// <summary>
    /// The Modbus function codes
    /// </summary>
    public enum ModbusFunctionCode : byte
    {
        ReadCoils = 1,
        ReadDiscreteInputs = 2,
        ReadHoldingRegisters = 3,
        ReadInputRegisters = 4,
        WriteSingleCoil = 5,
        WriteSingleRegister = 6,
        WriteMultipleCoils = 15,
        WriteMultipleRegisters = 16,
    }

    /// <summary>
    /// A Modbus RTU client (master) on a serial port
    /// </summary>
    public class ModbusRtuClient : IDisposable
    {
        private SerialPort? _serialPort;

        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public bool IsConnected => _serialPort?.IsOpen ?? false;

        /// <summary>
        /// Opens the serial port with the given name
        /// </summary>
        public void Connect(string portName)
        {
            _serialPort = new SerialPort(portName, BaudRate, Parity, 8, StopBits) { ReadTimeout = 1000, WriteTimeout = 1000 };
            _serialPort.Open();
        }

        public Span<byte> ReadCoils(int unitIdentifier, int startingAddress, int quantity)
            => Request((byte)unitIdentifier, ModbusFunctionCode.ReadCoils, Header(startingAddress, quantity));

        public Span<byte> ReadDiscreteInputs(int unitIdentifier, int startingAddress, int quantity)
            => Request((byte)unitIdentifier, ModbusFunctionCode.ReadDiscreteInputs, Header(startingAddress, quantity));

        public Span<T> ReadHoldingRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : unmanaged
        {
            int quantity = (count * Marshal.SizeOf<T>() + 1) / 2;
            return MemoryMarshal.Cast<byte, T>(Request((byte)unitIdentifier, ModbusFunctionCode.ReadHoldingRegisters, Header(startingAddress, quantity)).AsSpan());
        }

        public Span<byte> ReadInputRegisters(byte unitIdentifier, ushort startingAddress, ushort quantity)
            => Request(unitIdentifier, ModbusFunctionCode.ReadInputRegisters, Header(startingAddress, quantity));

        public void WriteSingleCoil(int unitIdentifier, int registerAddress, bool value)
            => Request((byte)unitIdentifier, ModbusFunctionCode.WriteSingleCoil, Header(registerAddress, value ? 0xFF00 : 0x0000));

        public void WriteSingleRegister(byte unitIdentifier, ushort registerAddress, byte[] value)
            => Request(unitIdentifier, ModbusFunctionCode.WriteSingleRegister, [.. Header(registerAddress, 0).Take(2), .. Pad(value).Take(2)]);

        public void WriteMultipleCoils(int unitIdentifier, int startingAddress, bool[] values)
        {
            byte[] packed = new byte[(values.Length + 7) / 8];
            for (int i = 0; i < values.Length; i++)
                if (values[i]) packed[i / 8] |= (byte)(1 << (i % 8));
            Request((byte)unitIdentifier, ModbusFunctionCode.WriteMultipleCoils, [.. Header(startingAddress, values.Length), (byte)packed.Length, .. packed]);
        }

        public void WriteMultipleRegisters<T>(int unitIdentifier, int startingAddress, T[] dataset) where T : unmanaged
        {
            byte[] data = Pad(MemoryMarshal.AsBytes(dataset.AsSpan()).ToArray());
            Request((byte)unitIdentifier, ModbusFunctionCode.WriteMultipleRegisters, [.. Header(startingAddress, data.Length / 2), (byte)data.Length, .. data]);
        }

        public void Dispose()
        {
            _serialPort?.Dispose();
        }

        /// <summary>
        /// Big-endian address followed by a big-endian quantity or value
        /// </summary>
        private static byte[] Header(int address, int quantity)
            => [(byte)(address >> 8), (byte)address, (byte)(quantity >> 8), (byte)quantity];

        /// <summary>
        /// Pads a byte array of odd length with a zero byte to whole registers
        /// </summary>
        private static byte[] Pad(byte[] data) => data.Length % 2 == 0 ? data : [.. data, 0];

        /// <summary>
        /// Writes one frame and, unless it is a broadcast, reads the reply and returns its data
        /// </summary>
        private byte[] Request(byte unitIdentifier, ModbusFunctionCode functionCode, byte[] body)
        {
            if (_serialPort == null || !_serialPort.IsOpen)
                throw new InvalidOperationException("The Modbus client is not connected.");

            byte[] frame = ModbusCrc.Append([unitIdentifier, (byte)functionCode, .. body]);
            _serialPort.Write(frame, 0, frame.Length);
            if (unitIdentifier == 0)
                return [];

            byte[] head = ReadExactly(2);
            bool isRead = functionCode <= ModbusFunctionCode.ReadInputRegisters;
            byte[] rest;
            if ((head[1] & 0x80) != 0)
                rest = ReadExactly(3);
            else if (isRead)
            {
                byte[] count = ReadExactly(1);
                rest = [count[0], .. ReadExactly(count[0] + 2)];
            }
            else
                rest = ReadExactly(6);

            byte[] reply = [.. head, .. rest];
            if (!ModbusCrc.IsValid(reply))
                throw new IOException("The Modbus reply has a wrong CRC.");
            // An exception reply throws IOException in this stub, whereas FluentModbus throws its
            // own ModbusException.
            if ((head[1] & 0x80) != 0)
                throw new IOException($"The Modbus device answered with exception code {rest[0]}.");
            return isRead ? reply[3..^2] : [];
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
                read += _serialPort!.Read(buffer, read, count - read);
            return buffer;
        }
    }
}
