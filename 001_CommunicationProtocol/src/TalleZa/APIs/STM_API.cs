/*
 * Drives a device over a link using the transport, framing protocol and JSON manager inherited
 * from APIBase. Connect runs a two-step handshake. First the device must echo a KEEP_ALIVE, then
 * an INIT request must be answered by a length-prefixed JSON description of the device, which
 * _jsonManager stores. Later command and setting calls read that stored JSON to turn command names
 * into command bytes per channel, so they depend on a prior Connect or DebugConnect. Disconnect,
 * SendOPCode and the byte-level SendCommand hold the shared _mutex from sending a request until
 * its reply is read, while Connect itself takes no lock. The factory at the end picks a protocol
 * implementation from the enum.
 */
using System;
using System.Collections.Generic;
using Serilog;
using System.Linq;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;
using System.Threading;

namespace TalleZa
{
    public class STM_API : APIBase
    {
        public STM_API(string serialPort, CommunicationProtocol communicationProtocol, TransportProtocol transportProtocol, int timeout = 8, bool debugMode = false) 
            : base(serialPort, communicationProtocol, transportProtocol, timeout) 
        { }

        /// <summary>
        /// Every reply header is read as exactly three bytes, and the more-than-two-bytes check
        /// makes sure the whole header arrived before its first byte, the opcode, is compared. For
        /// example, an INIT reply whose first byte is SEND_JSON and whose header parses to 120
        /// makes Connect read 120 more bytes as JSON. On success the stored JSON is logged, the
        /// optional keep-alive is started and _connectionDead is cleared.
        /// </summary>
        public bool Connect(bool keepAliveEnabled, out API_Error error)
        {
            error = API_Error.NO_ERROR;
            // Check takes a list of conditions and a list of error codes that line up by position.
            // Here a failed KEEP_ALIVE send maps to BAD_COMMUNICATION, and the first reported
            // error becomes the out value, or DEFAULT if none is listed.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(new[]{ 
                _transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(OPCode.KEEP_ALIVE)) == API_Error.NO_ERROR}, 
                new[]{ API_Error.BAD_COMMUNICATION
                });
            if (!validationResult.IsValid)
            {
                error = validationResult.Errors.FirstOrDefault(API_Error.DEFAULT);
                return false;
            }
            byte[] recv = _transportProtocol.ReadExactly(3, out error);
            validationResult = EvneRexAPI_ErrorHandler.Check(new[] { recv.Length > 2 }, new[] { API_Error.NO_BYTES });
            if (!validationResult.IsValid)
                return false;

            // The device must echo the KEEP_ALIVE opcode as the first byte of its reply; any other
            // byte ends the handshake with WRONG_BYTES.
            validationResult = EvneRexAPI_ErrorHandler.Check(new[] { recv[0] == (byte)OPCode.KEEP_ALIVE }, new[] { API_Error.WRONG_BYTES });
            if (!validationResult.IsValid)
            {
                error = validationResult.Errors.FirstOrDefault(API_Error.DEFAULT);
                return false;
            }
            LoggerService.LogMessage(LogLevel.Information, "Received correct response to Connect request");

            // This Check overload writes its result straight into the out error, so no
            // FirstOrDefault step follows.
            validationResult = EvneRexAPI_ErrorHandler.Check(new[] { _transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(OPCode.INIT)) == API_Error.NO_ERROR }, new[] { API_Error.WRONG_BYTES }, out error);
            if (!validationResult.IsValid)
                return false;

            recv = _transportProtocol.ReadExactly(3, out error);
            validationResult = EvneRexAPI_ErrorHandler.Check(new[] { recv.Length > 2 }, new[] { API_Error.NO_BYTES });
            if (!validationResult.IsValid)
                return false;

            int bytesToRead = 0;
            // All three conditions are evaluated before Check runs, so ParseHeader is called even
            // when the opcode byte is wrong. For example, a correct SEND_JSON byte with a parsed
            // length of 0 fails only the third condition and gives JSON_NULL.
            validationResult = EvneRexAPI_ErrorHandler.Check(new[] { recv[0] == (byte)OPCode.SEND_JSON, _communicationProtocol.ParseHeader(recv, out bytesToRead), bytesToRead > 0 }, new[] { API_Error.WRONG_BYTES, API_Error.COMMAND_MALFORMED, API_Error.JSON_NULL });
            if (!validationResult.IsValid)
            {
                error = validationResult.Errors.FirstOrDefault(API_Error.DEFAULT);
                return false;
            }
            byte[] jsonReceived = _transportProtocol.ReadExactly(bytesToRead, out error);

            validationResult = EvneRexAPI_ErrorHandler.Check(new[] { jsonReceived.Length != 0 }, new[] { API_Error.NO_BYTES });
            if (!validationResult.IsValid)
                return false;

            // ByteArray2JSON loads the payload into _jsonManager, the store that every later
            // command-name and setting lookup in this class reads.
            if (!_jsonManager.ByteArray2JSON(jsonReceived, out error))
                return false;
            if (keepAliveEnabled)
            {
                StartKeepAlive();
            }
            LoggerService.LogMessage(LogLevel.Information, _jsonManager.GetJsonAsString(out _));
            // _connectionDead is cleared only after the full handshake and JSON load have
            // succeeded.
            _connectionDead = false;
           
            return true;
        }

        /// <summary>
        /// Will send the close command. Only use when end connection is fully wanted since there is no backup/failsafe mechanism
        /// </summary>
        /// <returns>True if the close command was sent successfully</returns>
        public bool Disconnect(out API_Error error)
        {
            // The CLOSE send runs between WaitOne and ReleaseMutex, so it cannot fall between a
            // request and its reply in the other locked methods.
            _mutex.WaitOne();
            error = _transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(OPCode.CLOSE));
            var validationResult = EvneRexAPI_ErrorHandler.Check(new[] { error == API_Error.NO_ERROR }, new[] { API_Error.PORT_CLOSED });
            _mutex.ReleaseMutex();
            // When the send fails, the result is the inherited _connectionDead flag rather than
            // false, so a link already marked dead still reports true; a successful send returns
            // true.
            return !validationResult.IsValid ? _connectionDead : validationResult.IsValid;
        }

        public bool ClosePort(out API_Error error)
        {
            // CLOSE is sent only while the port is open, but the port is closed in every case, and
            // the out error ends up holding ClosePort's result in place of the send's.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(new[] { _transportProtocol.IsPortOpen }, new[] { API_Error.PORT_CLOSED });
            if (validationResult.IsValid)
            {
                error = _transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(OPCode.CLOSE));
            }
            return _transportProtocol.ClosePort(out error);
        }

        public API_Error OpenPort(out API_Error error)
        {
            // The check passes only when the port is not yet open; then the transport's OpenPort
            // sets the error that is returned, otherwise the check's own error is returned.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(new[] { !_transportProtocol.IsPortOpen }, new[] { API_Error.PORT_CLOSED }, out error);
            if(validationResult.IsValid && error == API_Error.NO_ERROR)
                _transportProtocol.OpenPort(out error);
            return error;
        }

        public API_Error SendOPCode(OPCode opc)
        {
            API_Error error = API_Error.NO_ERROR;
                LoggerService.LogMessage(LogLevel.Information, "Sending OPCode " + opc.ToString());

            _mutex.WaitOne();
            // The try/finally releases _mutex on every return path, including the early returns
            // after a failed send, a short header or a wrong reply opcode.
            try
            {
            if (_transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(opc)) != API_Error.NO_ERROR)
                return API_Error.BAD_COMMUNICATION;
      
            byte[] recv = _transportProtocol.ReadExactly(3, out error);
            if (!EvneRexAPI_ErrorHandler.Check(new[] { recv.Length > 2 }, new[] { API_Error.NO_BYTES }, out error).IsValid)
                return error;

            // RequestResponses gives the opcode the device must answer with for the opcode sent; a
            // reply whose first byte differs yields WRONG_BYTES.
            OPCode resultOpcode = _communicationProtocol.RequestResponses[opc];
            if (recv[0] != (byte)resultOpcode)
                return API_Error.WRONG_BYTES;
            else
                switch (resultOpcode)
                {
                    // A SEND_JSON reply announces a payload length in its header; that many bytes
                    // are read and handed to ByteArray2JSON, and a failure at either step is
                    // returned.
                    case OPCode.SEND_JSON:
                        _communicationProtocol.ParseHeader(recv, out int bytesToRead);

                        byte[] jsonBytes = _transportProtocol.ReadExactly(bytesToRead, out error);

                        if (error != API_Error.NO_ERROR)
                            return error;

                        _jsonManager.ByteArray2JSON(jsonBytes, out error);

                        if (error != API_Error.NO_ERROR)
                            return error;

                        break;
                    // For KEEP_ALIVE and any other reply opcode, nothing beyond the three-byte
                    // header is read.
                    case OPCode.KEEP_ALIVE:
                        break;
                    default:
                        break;
                }
            return error;
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Send a command to the device and wait for the acknowledgement JSON
        /// </summary>
        /// <param name="command">Command byte</param>
        /// /// <param name="value">Optional value you can send to the device with the command. (Comparable to a function in a programming language being called with an argument, f(x)</param>
        /// /// <param name="error">the optional return parameter to see some error detail</param>
        /// <returns>True if message was sent and acknowledgement received</returns>
        public bool SendCommand(byte command, float? value, out API_Error error)
        {
            // The port is checked before the keep-alive is cancelled and the mutex taken. A closed
            // port returns false while error stays NO_ERROR, because this Check overload has no
            // out parameter.
            error = API_Error.NO_ERROR;
            
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new[]
            {
                _transportProtocol.IsPortOpen
            }, new[]
            {
                API_Error.PORT_CLOSED
            });
            
            if(!check.IsValid)
        
                return false;
            
            // temporarily disable any KeepAlives
            CancelKeepAlive();

            _mutex.WaitOne();
            
            // With a value, the float overload of CreateCommandPackage builds the packet,
            // otherwise the plain one. An empty packet skips sending and returns false with error
            // still NO_ERROR.
            ReadOnlyMemory<byte> packet = value != null ? _communicationProtocol.CreateCommandPackage(command, (float)value) : _communicationProtocol.CreateCommandPackage(command);

            if (packet.Length > 0)
            {
                if ((error = _transportProtocol.Send(packet)) == API_Error.NO_ERROR)
                {
                    var recv = _transportProtocol.ReadExactly(3, out error );
                    
                    if (error != API_Error.NO_ERROR)
                    {
                        _mutex.ReleaseMutex();
                        return false;
                    }
                    
                    // ParseHeader says whether the three-byte header is valid and yields the
                    // payload length. A positive length reads that many bytes into the JSON
                    // manager, and a zero length succeeds without reading a payload.
                    if (_communicationProtocol.ParseHeader(recv, out int bytesToRead))
                    {
                        if (bytesToRead > 0)
                            _jsonManager.ByteArray2JSON(_transportProtocol.ReadExactly(bytesToRead, out error), out error);
                        _mutex.ReleaseMutex();
                        return error == API_Error.NO_ERROR; 
                    }

                    // There is no finally block in this method, so every exit path releases _mutex
                    // itself; a new return path must do the same.
                    _mutex.ReleaseMutex();
                    // On an invalid header, the length chooses the error: 0 or more, for example
                    // 0, gives JSON_NULL, and -1 or lower gives COMMAND_MALFORMED.
                    error = bytesToRead > -1 ? API_Error.JSON_NULL : API_Error.COMMAND_MALFORMED;
                    return false;
                }
            }
       
            _mutex.ReleaseMutex();

            return false;
        }

        /// <summary>
        /// The name is resolved to a byte for the given channel through GetCommand. A null byte
        /// returns false with GetCommand's error; otherwise the value goes to the byte overload,
        /// which checks the port again.
        /// </summary>
        public bool SendCommand(string commandName, float value, out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            error = API_Error.NO_ERROR;
            
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new[]
            {
                _transportProtocol.IsPortOpen,
                commandName != ""
            }, new[]
            {
                API_Error.PORT_CLOSED,
                API_Error.EMPTY_PARAMETER
            }, out error);
            
            if(check.IsValid)
            {
                byte? command = _jsonManager.GetCommand(commandName, out error, channel);
                bool ret = false;
                if (command != null)
                    ret = SendCommand((byte)command, value, out error);
                
                return ret;
            }

            return false;
        }


        /// <summary>
        /// Delegates with a null value, so the packet is built without a value.
        /// </summary>
        public bool SendCommand(byte command, out API_Error error)
        {
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new[]
            {
                _transportProtocol.IsPortOpen
            }, new[]
            {
                API_Error.PORT_CLOSED
            }, out error);
            
            if(!check.IsValid)
        
                return false;
     
            return SendCommand(command, null, out error);
        }
        
        /// <summary>
        /// An error from GetCommand stops the call even if a byte came back. A null byte without an
        /// error returns false with error at NO_ERROR.
        /// </summary>
        public bool SendCommand(string command, out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new[]
            {
                _transportProtocol.IsPortOpen,
                command != ""
            }, new[]
            {
                API_Error.PORT_CLOSED,
                API_Error.EMPTY_PARAMETER
            }, out error);
            
            if(check.IsValid)
            {
                byte? recvCommand = _jsonManager.GetCommand(command, out error, channel);

                if (error != API_Error.NO_ERROR)
                    return false;

                if (recvCommand != null)
                    return SendCommand((byte)recvCommand, out error);
            }

            return false;
        }

        /// <summary>
        /// Loads the JSON through DebugReadJson instead of the opcode handshake, so the lookups
        /// below have data without any send or read on the transport.
        /// </summary>
        public bool DebugConnect(out API_Error error)
        {
            return _jsonManager.DebugReadJson(out error);
        }

        /// <summary>
        /// Blocks the calling thread for 3000 ms, then returns its argument unchanged.
        /// </summary>
        public static bool DebugCommunicate(bool result)
        {
            Thread.Sleep(3000);

            return result;
        }

        /// <summary>
        /// These accessors forward to _jsonManager and work on the JSON stored by Connect or
        /// DebugConnect; each out error comes from the manager.
        /// </summary>
        public Dictionary<string, byte> GetCommands(out API_Error error, ElectronicsChannel channel)
        {
            return _jsonManager.GetCommandsDictionary(out error, channel);
        }
        public List<Setting> GetSettings(out API_Error error, ElectronicsChannel channel)
        {
            return _jsonManager.GetSettingsList(out error, channel);
        }

        public List<Setting> GetLinearisationTables(out API_Error error, ElectronicsChannel channel)
        {
            return _jsonManager.GetLinearisationTables(out error, channel);
        }
        public List<Setting> ParseJsonStringToSettingsList(string json, string header, out API_Error error, ElectronicsChannel channel)
        {
            return _jsonManager.JsonStringToSettingsList(json, header, out error, channel);
        }

        public string ParseSettingsListToString(List<Setting> settings, out API_Error error)
        {
            return _jsonManager.ParseSettingsListToString(settings, out error);
        }
        public bool SetSettings(List<Setting> settings, out API_Error error, ElectronicsChannel channel)
        {
            return _jsonManager.UpdateSettings(settings, out error, channel);
        }

        /// <summary>
        /// Calls the manager's SetSettings with no list, unlike SetSettings above, which passes the
        /// given list to UpdateSettings.
        /// </summary>
        public bool ResetSettings(out API_Error error)
        {
            return _jsonManager.SetSettings(out error);
        }

        public List<Setting> GetInitialSettingList(out API_Error error)
        {
            return _jsonManager.GetInitialSettingList(out error, ElectronicsChannel.Single);
        }

        public void SetCalibrationParameters(float numPoints, float measuringDistance, string calibrationType, ElectronicsChannel electronicsChannel, out API_Error error)
        {
            _jsonManager.SetCalibrationParameters(numPoints, measuringDistance, calibrationType, electronicsChannel, out error);
        }

        public string GetJsonAsString(out API_Error error)
        {
            return _jsonManager.GetJsonAsString(out error);
        }

        public Dictionary<string, string> GetInfoDictionary(out API_Error error)
        {
            return _jsonManager.GetInfoDictionary(out error);
        }

        /// <summary>
        /// Searches from the JSON root with a null header and the Single channel.
        /// </summary>
        public string GetJsonElementByPropertyName(string propertyName)
        {
            return _jsonManager.SearchRootJson(propertyName, null, ElectronicsChannel.Single);
        }

        /// <summary>
        /// Method that parses a string containing special characters for postfixes (f.e.: Filter__b_) of a setting name.
        /// </summary>
        /// <param name="SettingName">Setting name with postfixes (f.e.: Filter__b__s_)</param>
        /// <returns>SettingTag array with the name of the given setting name stripped of the postfixes and the postfixes parsed.</returns>
        public SettingTag[] ParsePostfixes(string SettingName, out API_Error error)
        {
            return _jsonManager.ParsePostfixes(SettingName, out error);
        }

        /// <summary>
        /// checks if _transportProtocol.?Port.isOpen
        /// </summary>
        public bool IsPortOpen()
        {
            return _transportProtocol.IsPortOpen;
        }

        /// <summary>
        /// Matches the EventHandler signature and only writes a log line.
        /// </summary>
        private void HaveSettingsChangedEventInitializer(object sender, EventArgs ea)
        {
            LoggerService.LogMessage(LogLevel.Information, "Event fired in API class");
        }
    }

    static internal class CommunicationProtocolFactory
    {
        /// <summary>
        /// brasaRo gets a brasaRo instance, while Modbus and any other enum value get a
        /// ModbusMaster built on modbusPort.
        /// </summary>
        internal static ICommunicationProtocol CreateCommunicationProtocol(CommunicationProtocol communicationProtocol, string modbusPort = "")
        {
            ICommunicationProtocol communicationProtocolImpl;
            switch (communicationProtocol)
            {
                case CommunicationProtocol.Modbus:
                    communicationProtocolImpl = new ModbusMaster(modbusPort, null);
                    break;
                case CommunicationProtocol.brasaRo:
                    communicationProtocolImpl = new brasaRo();
                    break;
                default:
                    communicationProtocolImpl = new ModbusMaster(modbusPort, null);
                    break;
            }
            return communicationProtocolImpl;
        }
    }
}
