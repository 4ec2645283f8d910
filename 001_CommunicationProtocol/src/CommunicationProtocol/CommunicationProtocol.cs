using System.Collections.Generic;

namespace TalleZa
{

    /// <summary>
    /// Available transport protocols
    /// </summary>
    public enum TransportProtocol : int 
    { 
        /// <summary>
        /// UDP based transport
        /// </summary>
        UDP = 0, 
        
        /// <summary>
        /// TCP based transport
        /// </summary>
        TCP = 1, 
        
        /// <summary>
        /// Serial transport protocol running over COM of the operating system. E.g. connected via a USB cable for X86 devices or the direct port on a Raspberry Pi
        /// </summary>
        Serial = 2, 
        
        /// <summary>
        /// Used for debugging purposes
        /// </summary>
        InMemory = 3,
    } 

    /// <summary>
    /// Abstration for multiple different protocols that have been tried to use 
    /// </summary>
    /// 
    public enum CommunicationProtocol : int { Modbus = 0, brasaRo = 1 }

    /// <summary>
    /// Defines all available OPCodes as a central fallback
    /// </summary>
    public enum OPCode : byte
    {
        INIT = 1,
        SEND_JSON = 2,
        CLOSE = 0xFF,
        START_STREAM = 3,
        STOP_STREAM = 4,
        COMMAND = 5,
        DENY = 6,
        KEEP_ALIVE = 0x07,
        STREAM_PACKET = 0x08,
        ACCEPT = 0xFE 
    }


    internal interface ICommunicationProtocol
    {
        /// <summary>
        /// Builds the command packages for all protocols (normaly not needeed to override. BUt brasaRo needed some special changes)
        /// </summary>
        /// <param name="command">The command byte</param>
        /// <returns>A fonal usable package</returns>
        ReadOnlyMemory<byte> CreateCommandPackage(byte command);

        /// <summary>
        /// Builds the command packages for all protocols (normaly not needeed to override. BUt brasaRo needed some special changes)
        /// </summary>
        /// <param name="command">The command byte</param>
        /// <param name="value">The single float to be send</param>
        /// <returns>A fonal usable package</returns>

        ReadOnlyMemory<byte> CreateCommandPackage(byte command, float value);

        /// <summary>
        /// Converts a OPCode into a package that can be send over AsyncSend
        /// </summary>
        /// <param name="opc">The Opcode</param>
        /// <returns>A fonal usable package</returns>
        ReadOnlyMemory<byte> CreateOPCodePackage(OPCode opc);

        /// <summary>
        /// Converts a JSON in byte format into a package that can be send over AsyncSend
        /// </summary>
        /// <param name="json">The bytearray with the json (needs to be a bytearray to be generic)</param>
        /// <returns>A fonal usable package</returns>
        ReadOnlyMemory<byte> CreateJSONPackage(byte[] json);

        /// <summary>
        /// The reply OPCode for a specific OPCode request
        /// </summary>
        internal Dictionary<OPCode, OPCode> RequestResponses { get; }

        /// <summary>
        /// Parses a header send by the microcontroller
        /// </summary>
        /// <param name="header">Header received by the microcontroller</param>
        /// <param name="lengthOfJson">OUT - the expected length of the json object the header states</param>
        /// <returns></returns>
        bool ParseHeader(byte[] header,  out int lengthOfJson);
       

        }

}
