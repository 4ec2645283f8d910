/*
 * Wraps an EvneRexAPI session for calibration work. Setup builds the session on a port and a
 * bounded packet channel and runs Connect, and only a successful Connect sets _setup.
 * StartCalibration, TerminateConnection, GetCommands and the SendCommand overloads check _setup
 * and return false, an error code or an empty result when it is clear. A calibration start writes
 * the parameters into the session's JSON, pushes it with SendJson, reads the point count back and
 * only then sends the start command byte. Commands given by name are checked against the
 * Single-channel command list before sending.
 */
using System.Collections.Generic;
using System.Globalization;

namespace TalleZa
{
    public class eddyCalibration_API
    {
        private EvneRexAPI _evneRexAPI;

        public bool _setup;

        /// <summary>
        /// Maps each start-calibration payload to the JSON setting that holds its point count.
        /// StartCalibration uses the name both to write the count and to read it back after
        /// SendJson.
        /// </summary>
        public Dictionary<Payload, string> calibrationPointNames = new Dictionary<Payload, string>()
        {
            { Payload.StartCalibration, "numberOfCalibrationPoints" },
            { Payload.StartOutputVoltageCalibration, "numberOfVoltagePoints" },
            { Payload.StartOutputCurrentCalibration, "numberOfCurrentPoints" },
            { Payload.StartInputADCCalibration, "numberOfADCPoints" }
        };

        public eddyCalibration_API()
        {
            _setup = false;
        }

        public API_Error Setup(string port)
        {
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new[]
            {
                port != ""
            }, new[]
            {
                API_Error.EMPTY_PARAMETER
            });
            if (!check.IsValid)
            {
                // Returns the first error from the check, here EMPTY_PARAMETER for an empty port
                // name.
                return check.Errors[0];
            }

            // Holds at most 110 packets with one reader and one writer; when it is full, DropWrite
            // discards the packet being written instead of blocking the writer.
            var channel = System.Threading.Channels.Channel.CreateBounded<Packet>(new System.Threading.Channels.BoundedChannelOptions(110)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite
            });
            // Demo mode is switched on when the port name contains "demo" in any letter case, for
            // example "DEMO1".
            _evneRexAPI = new EvneRexAPI(port, channel, 8, port.ToLower().Contains("demo"), TransportProtocol.Serial, CommunicationProtocol.brasaRo);

            if (_evneRexAPI.Connect(false, out API_Error error))
            {
                _setup = true;
                return API_Error.NO_ERROR;
            }
            else
            {
                // Any Connect failure is reported as PORT_CLOSED, and the error from Connect
                // itself is not returned.
                return API_Error.PORT_CLOSED;
            }
        }

        public bool StartCalibration(Payload payload, float numPoints, ElectronicsChannel electronicsChannel, out int calibPoints, float measuringDistance = 0.0f)
        {
            // calibPoints first holds the truncated request, for example 5.9 becomes 5. It is
            // replaced by the read-back count only when that value parses.
            calibPoints = (int)numPoints;
            // Any value above -1 passes, so 0 and fractions such as -0.5 are accepted; a missing
            // setup maps to DEFAULT.
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new[]
            {
                _setup,
                numPoints > -1,
                measuringDistance > -1
            }, new[]
                {
                API_Error.DEFAULT,
                API_Error.WRONG_PARAMETER,
                API_Error.WRONG_PARAMETER
                }, out API_Error error);
            if (check.IsValid)
            {
                // A payload outside the four keys of calibrationPointNames makes the dictionary
                // indexer throw KeyNotFoundException.
                _evneRexAPI.SetCalibrationParameters(numPoints, measuringDistance, calibrationPointNames[payload], electronicsChannel, out error);
                if (error != API_Error.NO_ERROR)
                    return false;

                if (_evneRexAPI.SendJson() != API_Error.NO_ERROR)
                    return false;

                // The count is read back after SendJson and must parse as an invariant-culture
                // float. Only then is the start command sent, with the payload as the command byte
                // and the channel's integer value as the second argument.
                if (float.TryParse(_evneRexAPI.GetJsonElementByPropertyName(calibrationPointNames[payload], electronicsChannel), CultureInfo.InvariantCulture, out numPoints))
                {
                    calibPoints = (int)numPoints;
                    return _evneRexAPI.SendCommand((byte)payload, (int)electronicsChannel) == API_Error.NO_ERROR;
                }

                return false;
            }

            return false;
        }

        public byte GetCommandForChannel(ElectronicsChannel electronicsChannel, string command)
        {
            // The dictionary indexer throws when the channel has no command of that name; the two
            // methods below do the same for their fixed names.
            return _evneRexAPI.GetCommands(out _, electronicsChannel)[command];
        }

        public byte GetStartOfRangeForChannel(ElectronicsChannel electronicsChannel)
        {
            return _evneRexAPI.GetCommands(out _, electronicsChannel)["setStartOfFactoryRange__h_"];
        }

        public byte GetEndOfRangeForChannel(ElectronicsChannel electronicsChannel)
        {
            return _evneRexAPI.GetCommands(out _, electronicsChannel)["setEndOfFactoryRange__h_"];
        }


        public API_Error TerminateConnection()
        {
            API_Error apiError = API_Error.REQUEST_DENIED;
            if (_setup)
            {

                // _setup is cleared only when ClosePort succeeds, so a failed close leaves it true
                // for another attempt.
                apiError = _evneRexAPI.ClosePort(DisconnectReason.ManualDisconnect);
                if (apiError == API_Error.NO_ERROR)
                {
                    _setup = false;
                }
            }

            return apiError;
        }

        public Dictionary<string, byte> GetCommands()
        {
            if (_setup)
            {
                return _evneRexAPI.GetCommands(out API_Error apiError, ElectronicsChannel.Single);
            }
            else
            {
                return new Dictionary<string, byte>();
            }
        }

        /// <summary>
        /// Only the first setting with a matching name is changed. A one-element array sets its
        /// SelectedItem, and any other length, including empty, replaces Values. The whole list is
        /// then written back with SetSettings, and SendJson is not called here; no match returns
        /// false.
        /// </summary>
        public bool UpdateJson(string name, object[] updatedValue, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            List<Setting> settingList;

            settingList = _evneRexAPI.GetSettings(out _, channel);

            foreach (var setting in settingList)
            {
                if (setting.Name != name)
                {
                    continue;
                }

                if (updatedValue.Length == 1)
                {
                    setting.SelectedItem = updatedValue[0];
                }
                else
                {
                    setting.Values = updatedValue;
                }

                return _evneRexAPI.SetSettings(settingList, out API_Error api_error, channel);
            }

            return false;
        }

        public bool SendJson()
        {
            return (_evneRexAPI.SendJson() == API_Error.NO_ERROR);
        }

        public bool SendCommand(string command)
        {
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new[]
            {
                command != ""
            }, new[]
            {
                API_Error.EMPTY_PARAMETER
            }, out _);
            if (check.IsValid && _setup)
            {
                var commands = _evneRexAPI.GetCommands(out _, ElectronicsChannel.Single);

                // The loop only tests whether the name is in the Single-channel command list; an
                // unknown name, an empty name or a missing setup returns false.
                foreach (string commandKey in commands.Keys)
                {
                    if (commandKey == command)
                    {
                        return _evneRexAPI.SendCommand(command, ElectronicsChannel.Single) == API_Error.NO_ERROR;
                    }
                }
            }
            return false;
        }

        public API_Error SendCommand(string command, float value)
        {
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new[]
            {
                command != "",
                _setup
            }, new[]
            {
                API_Error.EMPTY_PARAMETER,
                API_Error.PORT_CLOSED
            });
            if (check.IsValid && _setup)
            {
                var commands = _evneRexAPI.GetCommands(out var apiError, ElectronicsChannel.Single);
                foreach (string commandKey in commands.Keys)
                {
                    if (commandKey == command)
                    {
                        return _evneRexAPI.SendCommand(command, value, ElectronicsChannel.Single);
                    }
                }
                // A name missing from the list gives COMMAND_MALFORMED, unless fetching the list
                // reported an error, which is returned instead.
                return apiError == API_Error.NO_ERROR ? API_Error.COMMAND_MALFORMED : apiError;
            }
            // Otherwise the first entry of the check's errors is returned, for example PORT_CLOSED
            // before setup.
            return check.Errors[0];
        }

        /// <summary>
        /// The Payload and byte overloads send the value as the command byte without checking it
        /// against the command list.
        /// </summary>
        public API_Error SendCommand(Payload payload)
        {
            if (_setup)
            {
                return _evneRexAPI.SendCommand((byte)payload, ElectronicsChannel.Single);
            }
            return API_Error.PORT_CLOSED;
        }

        public API_Error SendCommand(Payload payload, float value)
        {
            if (_setup)
            {
                return _evneRexAPI.SendCommand((byte)payload, value);
            }
            return API_Error.PORT_CLOSED;
        }
        public bool SendCommand(byte cmd)
        {
            if (_setup)
            {
                return _evneRexAPI.SendCommand(cmd, ElectronicsChannel.Single) == API_Error.NO_ERROR;
            }
            else
            {
                return false;
            }
        }

        public string GetJsonElementByPropertyName(string propertyName, ElectronicsChannel electronicsChannel = ElectronicsChannel.Single)
        {
            ValidationResult check = EvneRexAPI_ErrorHandler.Check(new[]
            {
                propertyName != ""
            }, new[]
            {
                API_Error.EMPTY_PARAMETER
            });

            // An empty name is not looked up and yields an empty string.
            return check.IsValid ? _evneRexAPI.GetJsonElementByPropertyName(propertyName, electronicsChannel) : "";
        }
    }

}
