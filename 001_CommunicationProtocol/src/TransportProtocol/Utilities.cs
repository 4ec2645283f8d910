/*
 * Small data carriers: connection settings that create a serial port object from a port name, and
 * a Modbus request description built with either a quantity or a data payload.
 */
using System.IO.Ports;

namespace TalleZa
{
    internal class API_Utilities
    {
    }
    internal struct ConnectionInformation
    {
        public SerialPort SerialPort { get; set; }

        public int Timeout { get; private set; }
        /// <summary>
        /// Logs the port name and creates the SerialPort without opening it. The baud rate defaults
        /// to 9600, and Timeout can only be set here.
        /// </summary>
        public ConnectionInformation(string sp, int timeout, int baudrate = 9600)
        {
            LoggerService.LogMessage(Microsoft.Extensions.Logging.LogLevel.Information, ("Port is: " + sp));
            SerialPort = new SerialPort(sp, baudrate);
            Timeout = timeout;
        }
    }
    internal class ModbusPackage
    {
        public FluentModbus.ModbusFunctionCode mfc;
        public byte unitIdentifier, startingAddress;
        public byte[] data;
        public int quantity;

        /// <summary>
        /// data is never null after construction. The constructors that take no data set it to an
        /// empty array, and the data constructor leaves quantity at 0.
        /// </summary>
        public ModbusPackage() { data = Array.Empty<byte>(); }
        public ModbusPackage(FluentModbus.ModbusFunctionCode mfc, byte unitIdentifier, byte startingAddress, int quantity)
        {
            this.mfc = mfc;
            this.unitIdentifier = unitIdentifier;
            this.startingAddress = startingAddress;
            this.quantity = quantity;
            this.data = Array.Empty<byte>();
        }
        public ModbusPackage(FluentModbus.ModbusFunctionCode mfc, byte unitIdentifier, byte startingAddress, byte[] data)
        {
            this.mfc = mfc;
            this.unitIdentifier = unitIdentifier;
            this.startingAddress = startingAddress;
            this.data = data;
        }
    }
}
