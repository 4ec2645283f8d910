using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace TalleZa
{
    /// <summary>
    /// Public API of the Controller
    /// </summary>
    public class EvneRexAPI: APIBase
    {
        #region Public setup

        /// <summary>
        /// Only this constructor stores a streaming channel; an instance built with the other one
        /// gets OBJECT_NULL from StartReadingStream.
        /// </summary>
        public EvneRexAPI(string serialPort, Channel<Packet> channel,  int timeout = 8, bool debugMode = false, TransportProtocol transportProtocol = TransportProtocol.UDP, CommunicationProtocol communicationProtocol = CommunicationProtocol.Modbus) 
            : base(serialPort, communicationProtocol, transportProtocol, timeout)
        {
            // These handlers keep both events non-null; SendCommand relies on that when it raises
            // HaveSettingsChangedEvent without a null check. ConnectionDead now has two logging
            // subscribers, this one and the base class one.
            ConnectionDead += ConnectionDeadEventInitializer;
            HaveSettingsChangedEvent += HaveSettingsChangedEventInitializer;
            _streamingChannel = channel;
        }

        public EvneRexAPI(string serialPort, int timeout = 8, bool debugMode = false, TransportProtocol transportProtocol = TransportProtocol.Serial, CommunicationProtocol communicationProtocol = CommunicationProtocol.brasaRo)
            : base(serialPort, communicationProtocol, transportProtocol, timeout)
        {
            ConnectionDead += ConnectionDeadEventInitializer;
            HaveSettingsChangedEvent += HaveSettingsChangedEventInitializer;
        }

        #endregion
        #region Binary coded operation functions

        /// <summary>
        /// Connection setup and initial JSON reception
        /// </summary>
        /// <param name="keepAliveEnabled"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool Connect(bool keepAliveEnabled, out API_Error error)
        {
            // Handshake order: open the port, send KEEP_ALIVE and expect it echoed, send INIT,
            // read a 3 byte SEND_JSON header carrying the JSON length, then read that many bytes
            // as the device description. Each condition passed to Check is listed with the error
            // at the same position.
            ValidationResult result = EvneRexAPI_ErrorHandler.Check(checks: new[] { _transportProtocol.OpenPort(out error) },
                @throw: new[] { API_Error.PORT_CLOSED });

            // DEFAULT is reported when Check lists no error.
            if (!result.IsValid) { error = result.Errors.FirstOrDefault(API_Error.DEFAULT); return false; }

            result = EvneRexAPI_ErrorHandler.Check(checks: new[] { _transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(OPCode.KEEP_ALIVE)) == API_Error.NO_ERROR },
                @throw: new[] { API_Error.BAD_COMMUNICATION });

            if (!result.IsValid) { error = result.Errors.FirstOrDefault(API_Error.DEFAULT); return false; }

            /// <summary>
            /// Expects response 0x07, 0x01, 0x00
            /// </summary>
            byte[] buffer = new byte[3];

            buffer = _transportProtocol.ReadExactly(3, out error);

            // Guarantees buffer[0] exists before it is read below.
            result = EvneRexAPI_ErrorHandler.Check(checks: new[] { buffer.Length > 2 },
                @throw: new[] { API_Error.NO_BYTES });

            // Returns if it is not a valid response
            if (!result.IsValid) return false;

            result = EvneRexAPI_ErrorHandler.Check(checks: new[] { buffer[0] == (byte)OPCode.KEEP_ALIVE },
                @throw: new[] { API_Error.WRONG_BYTES });

            if (!result.IsValid) { error = result.Errors.FirstOrDefault(API_Error.DEFAULT); return false; }

            #region OPC Connect package
            LoggerService.LogMessage(LogLevel.Information, "Received correct response to Connect request");

            result = EvneRexAPI_ErrorHandler.Check(checks: new[] { _transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(OPCode.INIT)) == API_Error.NO_ERROR },
                @throw: new[] { API_Error.WRONG_BYTES }, @out: out error);

            if (!result.IsValid) return false;
            #endregion

            #region Response to OPC Connect package
            buffer = _transportProtocol.ReadExactly(3, out error);

            //Check for packaging correctness - general
            result = EvneRexAPI_ErrorHandler.Check(checks: new[] { buffer.Length > 2 },
                @throw: new[] { API_Error.NO_BYTES });

            if (!result.IsValid) return  false;

            // The header must carry the SEND_JSON opcode, parse, and announce a JSON body of at
            // least one byte.
            result = EvneRexAPI_ErrorHandler.Check(checks: new[] { buffer[0] == (byte)OPCode.SEND_JSON, 
                                                                 _communicationProtocol.ParseHeader(buffer, out int nextPackageSize), 
                                                                 nextPackageSize > 0 },
                @throw: new[] { API_Error.WRONG_BYTES, API_Error.COMMAND_MALFORMED, API_Error.JSON_NULL });

            if (!result.IsValid) { error = result.Errors.FirstOrDefault(API_Error.DEFAULT); return false; }
            #endregion

            #region Writing of initial JSON
            // The length comes from the header just read, so a wrong header means reading the
            // wrong number of bytes.
            buffer = _transportProtocol.ReadExactly(nextPackageSize, out error);
            result = EvneRexAPI_ErrorHandler.Check(checks: new[] { buffer.Length != 0 },
                 @throw: new[] { API_Error.NO_BYTES });

            if (!result.IsValid) return false;

            if (!_jsonManager.ByteArray2JSON(buffer, out error)) return false;
            #endregion

            // The keepalive starts only after the initial JSON has been read, so it cannot
            // interleave with the handshake, which does not take the mutex.
            if (keepAliveEnabled)
            {
                StartKeepAlive();
            }

            LoggerService.LogMessage(LogLevel.Information, _jsonManager.GetJsonAsString(out API_Error err));
            // Cleared only on a complete handshake, so a reconnect after ConnectionDied reports a
            // live connection again.
            _connectionDead = false;
            return true;
        }

        /// <summary>
        /// Disconnection using the default procedure
        /// </summary>
        /// <returns></returns>
        public bool Disconnect()
        {
            // Holding the mutex keeps CLOSE from being sent in the middle of a keepalive exchange.
            _mutex.WaitOne();
            API_Error error = API_Error.NO_ERROR;
            error = _transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(OPCode.CLOSE));

            ValidationResult result = EvneRexAPI_ErrorHandler.Check(checks: new[] { error == API_Error.NO_ERROR }, 
                @throw: new[] { API_Error.PORT_CLOSED },
                @out: out error);

            _mutex.ReleaseMutex();
            // If sending CLOSE fails, the dead flag becomes the result: a failed close still
            // counts as success when the connection is already known to be dead.
            if (!result.IsValid) return _connectionDead;
            return result.IsValid;
        }
 
        /// <summary>
        /// Direct port closing procedure used mainly for disconnect.
        /// This will first send a close command to the hardware and then close the connection locally.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public API_Error ClosePort(DisconnectReason dr)
        {
            // Sends CLOSE without taking the mutex and ignores the send and close results; the
            // return value depends only on dr.
            _transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(OPCode.CLOSE));
            _transportProtocol.ClosePort(out API_Error error);
            return dr == DisconnectReason.ConnectionLost ? API_Error.CONNECTION_WAS_TERMINATED : API_Error.NO_ERROR;
        }

        /// <summary>
        /// Send any valid command code and value
        /// </summary>
        /// <param name="command"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public API_Error SendCommand(byte command, float? value)
        {
            // Cancelling only makes the keepalive restart with a fresh token; it is the mutex
            // below that keeps this exchange and a keepalive exchange apart.
            CancelKeepAlive();
            _mutex.WaitOne();
            API_Error error = API_Error.NO_ERROR;
            // Sends the request
            if (value != null)
            {
                // A null value selects the package without a value, which the byte-only overloads
                // use.
                error = _transportProtocol.Send(_communicationProtocol.CreateCommandPackage(command, (float)value));
            }else
            {
                error = _transportProtocol.Send(_communicationProtocol.CreateCommandPackage(command));
            }

            if (error == API_Error.NO_ERROR)
            {
                // Every reply starts with a 3 byte header; ParseHeader gives the length of the
                // body that follows, and 0 means there is no body.
                byte[] buffer = _transportProtocol.ReadExactly(3, out error);
                if (error != API_Error.NO_ERROR) { return ReturnErrorAndReleaseMutex(error); }

                if (_communicationProtocol.ParseHeader(buffer, out int size))
                {
                    if (size > 0)
                    {
                        // Parse response from the hardware
                        byte[] response = _transportProtocol.ReadExactly(size, out error);
                        if (error != API_Error.NO_ERROR) { return ReturnErrorAndReleaseMutex(error); }
                        if (_jsonManager.ByteArray2JSON(response, out error))
                        {
                            // Raised only when the reply body parsed into the JSON model; the
                            // mutex is still held while the handlers run.
                            HaveSettingsChangedEvent.Invoke(this, EventArgs.Empty);
                            return ReturnErrorAndReleaseMutex(error);
                        }
                    }
                    else
                    {
                        return ReturnErrorAndReleaseMutex(error);
                    }
                }
                else
                {
                    // When the header does not parse, a size of -1 or less is reported as BAD_ACK
                    // and any other size as COMMAND_MALFORMED.
                    return ReturnErrorAndReleaseMutex(size > -1 ? API_Error.COMMAND_MALFORMED : API_Error.BAD_ACK);
                }
            }
            // Also reached when the reply body fails to parse; error then holds the parse error
            // and no settings changed event is raised.
            return ReturnErrorAndReleaseMutex(error);
        }

        /// <summary>
        /// Every exit from SendCommand and SendJson after WaitOne goes through here, and it must
        /// run on the thread that took the mutex.
        /// </summary>
        private API_Error ReturnErrorAndReleaseMutex(API_Error error)
        {
            // It is assumed the mutex is already held here
            _mutex.ReleaseMutex();
            return error;
        }

        /// <summary>
        /// Send commands with a name instead of a command hex code. Have to resolve to a command before the execution
        /// Optionally a value can be passed to the command using the value parameter.
        /// </summary>
        /// <param name="commandName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public API_Error SendCommand(string commandName, float value, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            // The channel is used only to resolve the name to a code; the resolved code is then
            // sent as is.
            byte? command = _jsonManager.GetCommand(commandName, out API_Error error, channel);

            if (command != null)
            {
                return SendCommand((byte)command, value);
            } else { return error; }
        }

        // Overload for the send command method
        public API_Error SendCommand(byte command, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            return SendCommand(command, null);
        }

        // Overload for the send command method
        public API_Error SendCommand(string command, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            byte? code = _jsonManager.GetCommand(command, out API_Error error, channel);
            if (code!=null)
            {
                return SendCommand((byte)code, ElectronicsChannel.Single);
            }else return error;  
        }

        /// <summary>
        /// Sends a general config update to the hardware and receives the current config json stream back
        /// It serializes the active config objects into a json and sends it to the hardware
        /// </summary>
        /// <returns></returns>
        public API_Error SendJson()
        {
            API_Error error = API_Error.NO_ERROR;
            // Cancel keep alive
            CancelKeepAlive();
            // Mutex hold
            _mutex.WaitOne();

            // Package creation block, it is assumed the JSON is created correctly at the start
            ReadOnlyMemory<byte> message = _communicationProtocol.CreateJSONPackage(_jsonManager.JSON2ByteArray(out error));
            // A serialization error returns before anything is sent on the port.
            if (error != API_Error.NO_ERROR) return ReturnErrorAndReleaseMutex(error);

            // Sends to hardware
            error = _transportProtocol.Send(message);
            if (error != API_Error.NO_ERROR) return ReturnErrorAndReleaseMutex(error);

            // Receives sucess response and response with message length
            byte[] buffer = _transportProtocol.ReadExactly(3, out error);
            if (error != API_Error.NO_ERROR) return ReturnErrorAndReleaseMutex(error);

            // Checks the proper packaging of the response from the hardware
            ValidationResult result = EvneRexAPI_ErrorHandler.Check(checks: new[] { _communicationProtocol.ParseHeader(buffer, out int size) },
                @throw: new[] { API_Error.JSON_PARSING },
                @out: out error
                );

            // The JSON_NULL return below covers both a header that does not parse and a reply that
            // carries no body.
            if (result.IsValid)
            {
                // Reads Json
                if (size > 0)
                {
                    message = _transportProtocol.ReadExactly(size, out error);
                    if (error != API_Error.NO_ERROR) 
                    {
                        return ReturnErrorAndReleaseMutex(error);
                    }
                    // The parse result becomes the return value; unlike SendCommand, no settings
                    // changed event is raised here.
                    _jsonManager.ByteArray2JSON(message.ToArray(), out error);
                    return ReturnErrorAndReleaseMutex(error);
                }
            }
            return ReturnErrorAndReleaseMutex(API_Error.JSON_NULL);
        }

        #endregion
        #region Streaming handling

        // Delegates and events
        public delegate void HaveSettingsChangedEventHandler(object sender, EventArgs e);
        public event HaveSettingsChangedEventHandler HaveSettingsChangedEvent;
        private event EventHandler _streamingStopped;

        // Variables and reference objects
        private CancellationTokenSource _streamingTokenSource;
        public bool isStreaming = false;
        private Channel<Packet> _streamingChannel;
        private int? samplingRate = null;

        /// <summary>
        /// Starts the streaming procedure. The continuous transmission of data from the hardware.
        /// A separate thread is initiated to run asynchronously
        /// </summary>
        /// <param name="streamingStopped"></param>
        /// <returns></returns>
        public bool StartStreaming(EventHandler streamingStopped, out API_Error error)
        {
            CancelKeepAlive();
            _streamingStopped = streamingStopped;
            _streamingTokenSource = new CancellationTokenSource();
            // isStreaming is true only when CanStream holds, a channel was given and the port is
            // open.
            isStreaming = StartReadingStream(_streamingTokenSource.Token, out error);
            return isStreaming;
        }

        /// <summary>
        /// Stop streaming
        /// Stops the streaming loop but does not send any messages to the hardware yet
        /// </summary>
        /// <returns></returns>
        public bool StopStreaming()
        {
            // CancelStreaming invokes the caller's callback before cancelling the token, so the
            // loop may still be finishing its current packet when the keepalive restarts.
            CancelStreaming();
            // Necessary delay to change protocol back
            Thread.Sleep(100);
            StartKeepAlive();
            return true;
        }

        // Cancels the token, which stops the asynchronous task, signal end of streaming. 
        private void CancelStreaming()
        {
            // Signals end to hardware
            _streamingStopped?.Invoke(null, new EventArgs());
            // Disposing and nulling the source makes a second call skip this block; the running
            // loop keeps its own copy of the token.
            if (_streamingTokenSource != null)
            {
                // Cancels tasks
                _streamingTokenSource.Cancel();
                // Releases token
                _streamingTokenSource.Dispose();
                _streamingTokenSource = null;
            }
            // Cleared even when no token source existed, so a repeated stop still leaves
            // isStreaming false.
            isStreaming = false;
        }
        // Used for channel
        public bool CanStream()
        {
            return _jsonManager.CanStream();
        }

        // Receives the token and starts the main streaming loop
        public bool StartReadingStream(CancellationToken token, out API_Error error)
        {
            if (!CanStream() || _streamingChannel == null)
            {
                error = API_Error.OBJECT_NULL;
                return false;
            }
            else
            {
                error = API_Error.NO_ERROR;
                // Make sure that the port is still open
                if (_transportProtocol.IsPortOpen)
                {
                    // The task is not awaited; a loop that ends on an error calls StopStreaming
                    // itself.
                    _ = Task.Run(() => Read_Stream(token)); //Adressing the warning
                    return true;
                }
                else
                {
                    error = API_Error.PORT_CLOSED;
                    return false;
                }
            }
        }

        /// <summary>
        /// This is the main streaming loop. Started on a separate thread,
        /// this loop uses the continuous round trip nature of the OPC/response packet to
        /// correctly acquire data and write it to the writer member of the reading channel.
        /// Synchronisation is done via the heart of Streaming code. 
        /// 
        /// !!! WARNING: The nesting level of the code in this is insane, but needed. Please respect its complexity and
        /// remember to comment well any edits it might have for you to do.
        /// </summary>
        /// <param name="token"></param>
        private void Read_Stream(CancellationToken token)
        {
            // Checked again because this runs on its own task, started after StartReadingStream's
            // own check.
            ValidationResult result = EvneRexAPI_ErrorHandler.Check(checks: new[] { _streamingChannel != null },
                                         @throw: new[] { API_Error.OBJECT_NULL },
                                         @out: out API_Error error);


            if (!result.IsValid)
                return;

            /// Nested try only exits if the cancellation token is requested, or something bad happens (in that case error stream status code is returned)
            /// Nested try in the for ends if something the sender requests end of communication, receiver accepts and end communication is sent.
            /// Nested try exits with error ( code 1) if the sender find himself unable to meet the end of communication request
            /// When there is a timeout of reception on the hardware side, it closes the communication, and this loop then
            /// returns error code 2. Those errors  do not cause earlier ends of the main stream loop
            /// Finnaly, when all errors have been caught, end stream communication request will be returns
            try
            {
                // Make sure queues are empty
                _transportProtocol.ClearPortBuffers();

                // Prepares and starts streaming loop
                _streamingChannel.Reader.ReadAllAsync(token);

                int packets = 0;
                DateTime current = DateTime.Now;
                // The loop ends on a cancelled token, a send or read error, or any exception. Only
                // an exit without cancellation triggers StopStreaming afterwards.
                while (!token.IsCancellationRequested)
                {
                    //Main cancellation start
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        // Example: a rate of 30 gives 1000 / 30 = 33 ms between requests by
                        // integer division. The clamp in SetStreamingSamplingRate keeps the rate
                        // between 1 and 100, so the interval runs from 1000 ms down to 10 ms.
                        if (samplingRate!=null)
                        {
                            // samplingrate controls playout rate of packets. Since the writer is way faster than the reader,
                            // we need to control the playout rate using a timer.
                            int timeout = 1000 / (int)samplingRate;

                            // Get current time and compare it to last time, if larger than the sampling interval send, else skip
                            long time = Math.Abs(DateTime.Now.Ticks - current.Ticks) / TimeSpan.TicksPerMillisecond;

                            // Ticks are 100 ns, so dividing by TicksPerMillisecond (10,000) gives
                            // whole milliseconds.
                            if (time < timeout)
                            {
                                // A skipped pass returns to the top at once without sleeping.
                                continue;
                            }
                            else
                            {
                                // The reference time moves only when a request goes out, so the
                                // interval is measured from the last sent request.
                                current = DateTime.Now;
                            }
                        }

                        // Creates package and sends
                        error = _transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(OPCode.STREAM_PACKET));
                        // A send error ends the loop, which then calls StopStreaming because the
                        // token was not cancelled.
                        if (error != API_Error.NO_ERROR) { break; }
                        // Cancels at any time
                        token.ThrowIfCancellationRequested();

                        // Receives success package and the incoming packet size
                        byte[] size_success = _transportProtocol.ReadExactly(3, out error);
                        // A header that does not parse writes nothing to the channel, and the next
                        // packet is requested.
                        if (_communicationProtocol.ParseHeader(size_success, out int size))
                        {
                            Packet packet = new Packet(size);

                            // Cancels at any time
                            token.ThrowIfCancellationRequested();
                            // Receives packet itself, depends on the IP communication protocol. If not received the loop stays here forever
                            packet.content = _transportProtocol.ReadExactly(size,out error);
                            if (error != API_Error.NO_ERROR) { break; }
                            // Cancels at any time
                            token.ThrowIfCancellationRequested();

                            // Writes packet to writer, thus completing the streaming loop.
                            _streamingChannel.Writer.TryWrite(packet);

                            // Increases points received for sampling rate if active
                            if (samplingRate != null)
                                packets += 1;
                        }
                    }
                    catch (Exception e)
                    {
                        // Again, this is a normal exit in the loop to cancel communications
                        if (e is OperationCanceledException) { break; }
                        // Other exceptions my occur if there is a reading problem, closing connection or others.
                        LoggerService.LogError(e.StackTrace);
                        // error holds the last protocol result, which may predate the exception.
                        LoggerService.LogError(error.ToString());
                        break;
                    }
                }
                // The loop ended on an error and not on request: streaming has stopped, as StopStreaming would leave it
                if (!token.IsCancellationRequested) StopStreaming();
                // This is thrown if the token is canceled using the token.ThrowIfCancellationRequested(), hardware then receives a receive
                // till end request that it will fail to respond, expiring its timeout, but here we continue to request receive until it expires also
                // on our side, and we exit with a warning message
            }
            catch (OperationCanceledException)
            {
                // This exception is thrown only whe the streaming is requested to end, and should be the gracefull exit
                // But it also receives if there is a misscommunication problem, or connection has been terminated. The end
                // code will let us know which case, end of communication is called when the loop terminates, so we do not need
                // objections here
            }
            // Runs on every exit, so leftover stream bytes are not read as the header of the next
            // command.
            _transportProtocol.ClearPortBuffers();
        }

        /// <summary>
        /// Sets a new sampling rate for the streaming loop
        /// </summary>
        /// <param name="rate"></param>
        /// <returns></returns>
        public int SetStreamingSamplingRate(int rate)
        {
            // Clamped to 1..100, so 0 or a negative rate becomes 1 and 500 becomes 100. The
            // clamped value is returned so the caller sees what was applied. Excluding zero also
            // keeps 1000 / samplingRate from dividing by zero.
            samplingRate = Math.Clamp(rate, 1, 100);
            return (int)samplingRate;
        }
        #endregion


        #region Json handling specific functions
        /// <summary>
        /// This function sets the _instant object to a new Json, it is only used to change JSON objects not their values
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public bool ParseJsonStringToJson(string json, out API_Error error)
        {
            // Replaces the whole model, which later SendJson calls serialize and send.
            return _jsonManager.String2JSON(json, out error);
        }

        /// <summary>
        /// Get the commands dictionary from the _json to the caller
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, byte> GetCommands(out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            return _jsonManager.GetCommandsDictionary(out error, channel);
        }

        /// <summary>
        /// Retuns the dictionary used for streaming data
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public Dictionary<string, StreamingDataPacket> GetStreamingDictionary(out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            return _jsonManager.GetStreamingDictionary(out error, channel);
        }

        /// <summary>
        /// Returns the settings of the hardware (eg: output gain, input gain, mode...)
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<Setting> GetSettings(out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            return _jsonManager.GetSettingsList(out error, channel);
        }
        /// <summary>
        /// Return the two linearisation tables
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<Setting> GetLinearisationTables(out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            return _jsonManager.GetLinearisationTables(out error,channel);
        }

        /// <summary>
        /// Converts a string of a stream with header L(:)/IV into list of settings
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public List<Setting> ParseJsonStringToSettingsList(string json, string header, out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            return _jsonManager.JsonStringToSettingsList(json, header, out error, channel);
        }

        /// <summary>
        /// Serializes list of settigns to string
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public string ParseSettingsListToString(List<Setting> settings, out API_Error error)
        {
            return _jsonManager.ParseSettingsListToString(settings, out error);
        }
        /// <summary>
        /// This function receives a list of linearisation settings and updates the Json object
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool UpdateLinearisation(List<Setting> settings,out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            return _jsonManager.UpdateLinearisation(settings, out error, channel);
        }

        /// <summary>
        /// This function receives a list of settings and updates the Json object
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SetSettings(List<Setting> settings, out API_Error error, ElectronicsChannel channel)
        {
            return _jsonManager.UpdateSettings(settings, out error, channel);
        }

        public bool ResetSettings(out API_Error error)
        {
            return _jsonManager.SetSettings(out error);
        }

        public List<Setting> GetInitialSettingList(out API_Error error, ElectronicsChannel channel)
        {
            return _jsonManager.GetInitialSettingList(out error, channel);
        }

        /// <summary>
        /// Setter for the calibration parameters
        /// </summary>
        /// <param name="numPoints"></param>
        /// <param name="measuringDistance"></param>
        /// <param name="calibrationType"></param>
        /// <param name="error"></param>
        public void SetCalibrationParameters(float numPoints, float measuringDistance, string calibrationType, ElectronicsChannel electronicsChannel, out API_Error error)
        {
            _jsonManager.SetCalibrationParameters(numPoints, measuringDistance, calibrationType, electronicsChannel, out error);
        }

        /// <summary>
        /// Returns the current json as a string, usefull to store configurations or debug
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public string GetJsonAsString(out API_Error error)
        {
            return _jsonManager.GetJsonAsString(out error);
        }

        public Dictionary<string, string> GetInfoDictionary(out API_Error error)
        {
            return _jsonManager.GetInfoDictionary(out error);
        }

        public string GetJsonElementByPropertyName(string propertyName, ElectronicsChannel electronicsChannel)
        {
            return _jsonManager.SearchRootJson(propertyName, null, electronicsChannel);
        }

        public SettingTag[] ParsePostfixes(string SettingName, out API_Error error)
        {
            return _jsonManager.ParsePostfixes(SettingName, out error);
        }

        /// <summary>
        /// Update a single setting on the JSON model using the name of the setting and an object array of values
        /// IT DOES NOT UPDATE THE HARDWARE
        /// IT ONLY UPDATES THE OBJECT MODEL IN THIS API
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="electronicsChannel"></param>
        /// <returns></returns>
        public bool UpdateSingularSetting(string name, object[] value, ElectronicsChannel electronicsChannel = ElectronicsChannel.Single)
        {
            return _jsonManager.UpdateSingularSetting(name, value, electronicsChannel);
        }
        #endregion

        /// <summary>
        /// This eventhandler should handle connection Died
        /// To ensure that memory consumption is minimal all variables need to be set to null
        /// and any internal variables need to be released
        /// DO NOT CALL CLOSEPORT HERE
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ea"></param>
        private void ConnectionDeadEventInitializer(object sender, EventArgs ea)
        {
            LoggerService.LogMessage(LogLevel.Information, "Event fired in API class");
        }
        /// <summary>
        /// Signal Event initialized for settingsChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ea"></param>
        private void HaveSettingsChangedEventInitializer(object sender, EventArgs ea)
        {
            LoggerService.LogMessage(LogLevel.Information, "Event fired in API class");
            // Does nothing...
        }

        public int GetNumberOfChannels()
        {
            return _jsonManager.GetNumberOfChannels();
        }

        /// <summary>
        /// Returns if the port is open or not
        /// </summary>
        /// <returns></returns>
        public bool IsPortOpen()
        {
            return _transportProtocol.IsPortOpen;
        }
    }
}
