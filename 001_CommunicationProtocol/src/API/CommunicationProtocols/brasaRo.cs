using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace TalleZa
{
    /// <summary>
    /// Frames are an opcode byte, a 16-bit little-endian payload length, then the payload.
    /// </summary>
    internal class brasaRo : ICommunicationProtocol
    {
        public Dictionary<OPCode, OPCode> RequestResponses { get; } = new()
        {
            { OPCode.COMMAND, OPCode.COMMAND },
            { OPCode.SEND_JSON, OPCode.SEND_JSON },
            { OPCode.ACCEPT, OPCode.ACCEPT },
            { OPCode.KEEP_ALIVE, OPCode.KEEP_ALIVE },
        };

        public ReadOnlyMemory<byte> CreateOPCodePackage(OPCode opc)
        {
            // A bare opcode frame carries length 0 and no payload.
            byte[] opcodePackage = [(byte)opc, 0, 0];

            return new ReadOnlyMemory<byte>(opcodePackage);
        }

        public ReadOnlyMemory<byte> CreateCommandPackage(byte command)
        {
            byte[] messageBytes = [(byte)OPCode.COMMAND, 1, 0, command];

            return new ReadOnlyMemory<byte>(messageBytes);

        }

        public ReadOnlyMemory<byte> CreateCommandPackage(byte command, float value)
        {

            byte[] bytesFloat = BitConverter.GetBytes(value);
            // The length is 1 + 4 = 5: the command byte plus the float in BitConverter (host)
            // order, giving [COMMAND, 5, 0, command, f0..f3].
            byte[] bytes = [(byte)OPCode.COMMAND, (byte)(1 + bytesFloat.Length), 0x00, command];
            var result = bytes.Concat(bytesFloat).ToArray();
            return result;

        }

        /// <summary>
        /// This function creates a brasaRo packet with:
        /// 1 Byte - OP-Code
        /// 2 Byte - Length of the JSON file in bytes in LE [LB]
        /// 3 Byte - Length of the JSON file in bytes in LE [HB]
        /// 4-(n+3) Byte - JSON file
        /// </summary>
        /// <param name="bytes">The Jason files converted into bytes</param>
        /// <returns>The created ReadOnlyMemory</returns>
        public ReadOnlyMemory<byte> CreateJSONPackage(byte[] bytes)
        {
      
            // An empty payload returns null, which becomes empty memory.
            ValidationResult vr = EvneRexAPI_ErrorHandler.Check([bytes.Length != 0], [API_Error.NO_BYTES]);
            if(!vr.IsValid)
                return null;

            // A 300-byte payload gives header bytes 0x2C, 0x01. Only the low 16 bits of the length
            // fit.
            byte[] header = [(byte)OPCode.SEND_JSON, (byte)(bytes.Length & 0xFF), (byte)((bytes.Length >> 8) & 0xFF)];
            
            var result = header.Concat(bytes).ToArray();
            return result;

        }

        /// <summary>
        /// This method checks the first byte from the response and decides, bases on it, if it was successful or not.
        /// </summary>
        /// <param name="response">The received response from the eddyNODE</param>
        public bool ParseHeader(byte[] response, out int lengthOfJSON)
        {
            lengthOfJSON = -1;
            switch ((OPCode)response[0])
            {
                case OPCode.SEND_JSON:
                    lengthOfJSON = ParseDataLength(response, out API_Error error);
                    return lengthOfJSON > 0 && error == API_Error.NO_ERROR;
                case OPCode.ACCEPT:
                    lengthOfJSON = 0;
                    return true;
                case OPCode.DENY:
                    lengthOfJSON = 0;
                    return false;
                // A stream packet counts as success only with a positive length; the parse error
                // is ignored.
                case OPCode.STREAM_PACKET:
                    lengthOfJSON = ParseDataLength(response, out API_Error _);
                    return lengthOfJSON>0;
                default:
                    return false;
            }
        }

        private int ParseDataLength(byte[] data, out API_Error error)
        {
            ValidationResult vr = EvneRexAPI_ErrorHandler.Check([data.Length > 2], [API_Error.WRONG_PARAMETER], out error);
            if (!vr.IsValid)
                return -1;

            // Same layout as the JSON header: [op, 0x2C, 0x01] gives 300, and fewer than 3 bytes
            // give -1.
            return ((data[2] & 0xFF) << 8) | (data[1] & 0xFF);
        }
    }
}
