using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalleZa
{
    /// <summary>
    /// Base class for all API classes
    /// It manages keepalive and connection initialization and termination tasks
    /// </summary>
    public class APIBase
    {
        // Delegates and events
        public delegate void ConnectionDiedEventHandler(object sender, EventArgs e);
        public event ConnectionDiedEventHandler ConnectionDead;
        // End of delegates and events

        // Class attributes
        // Communication is the class used to handle protocol specific commands (construction of request and parsing of responses)
        internal readonly ICommunicationProtocol _communicationProtocol;
        // transport is the class used to handle the data link layer
        internal readonly ITransport _transportProtocol;
        // The main JSON description of the EvneRex
        internal readonly JsonManager _jsonManager;
        /// <summary>
        /// Mutex to block access for actions while waiting for answer
        /// </summary>
        protected readonly Mutex _mutex;
        /// <summary>
        /// Boolean value to check if the connection to the hardware has been lost
        /// </summary>
        protected bool _connectionDead;
        /// <summary>
        /// Token for keepalive cancellation
        /// </summary>
        private CancellationTokenSource _tokenSource;
        // End of Class attributes

        protected APIBase(string serialPort, CommunicationProtocol communicationProtocol, TransportProtocol transportProtocol, int timeout)
        {
            // Shared by the keepalive task and every request so a request and its reply never
            // interleave with another exchange on the port. A Mutex belongs to the thread that
            // acquired it and must be released on that same thread.
            _mutex = new Mutex();
            _communicationProtocol = CommunicationProtocolFactory.CreateCommunicationProtocol(communicationProtocol, serialPort);
            // The transport is always created at 9600 baud; only the port name and timeout vary.
            _transportProtocol = TransportProtocolFactory.CreateTransportProtocol(transportProtocol, serialPort, 9600, timeout);
            _jsonManager = new JsonManager();
            // Subscribing here means the event always has at least one handler.
            ConnectionDead += ConnectionDeadEventInitializer;
        }

        /// <summary>
        /// Starts the keep alive task within a seporate thread
        /// </summary>
        protected void StartKeepAlive()
        {
            _tokenSource = new CancellationTokenSource();
            // If the token is already cancelled when Task.Run is called, the loop never starts.
            Task.Run(() => SendKeepAlive(), _tokenSource.Token);
        }
        /// <summary>
        /// Cancels the keepalive task running on a secondary thread.
        /// Should be called when doing any communication other than the keepalive mechanism
        /// </summary>
        protected void CancelKeepAlive()
        {
            // Null until StartKeepAlive has run once, so cancelling before Connect started the
            // keepalive does nothing.
            if (_tokenSource != null)
            {
                _tokenSource.Cancel();
            }         
        }

        /// <summary>
        /// Asynchronous method that sends the keepalive request. Expects a response otherwise signals the ConnectionDead event.
        /// This method will keep running until the _tokenSource is cancelled (when the mutex is held)
        /// </summary>
        private void SendKeepAlive()
        {
            try
            {
                LoggerService.LogMessage(LogLevel.Information, "KeepAlive started");
                // The loop will run until the cancellation token is invoked
                while (true)
                {
                    // If it has been requested, then the propper exception is thrown
                    _tokenSource.Token.ThrowIfCancellationRequested();

                    // Blocks while a request on another thread holds the mutex, so a keepalive is
                    // never sent in the middle of that exchange.
                    _mutex.WaitOne();
                    try
                    {
                        API_Error error = API_Error.NO_ERROR;

                        error = _transportProtocol.Send(_communicationProtocol.CreateOPCodePackage(OPCode.KEEP_ALIVE));

                        // Expects response 0x07, 0x01, 0x00
                        byte[] response = _transportProtocol.ReadExactly(3, out API_Error readError);
                        // Send and read errors together feed the switch below, which runs only
                        // when the first response byte is not the keepalive opcode.
                        error += (int)readError;


                        // Released before the checks below, so a request waiting on the mutex is
                        // not held up by logging, event handlers or the 5 second delay.
                        _mutex.ReleaseMutex();

                        if (response[0] != (byte)OPCode.KEEP_ALIVE)
                        {
                            // Both branches mark the connection dead; they differ only in the log
                            // message.
                            switch (error)
                            {
                                case API_Error.WRONG_BYTES:
                                    ConnectionDied();
                                    LoggerService.LogMessage(LogLevel.Information, "Wrong OPCode received in response to keep alive");
                                    break;
                                default:
                                    // Starts disconnect procedure
                                    ConnectionDied();
                                    LoggerService.LogMessage(LogLevel.Information, "Error when trying to send the keep alive OPCode to the hardware");
                                    break;
                            }
                        }
                        else
                        {
                            LoggerService.LogMessage(LogLevel.Information, "Connection alive");
                        }
                        //Delay to be the same as the hardware
                        Task.Delay(5000).Wait();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            LoggerService.LogMessage(LogLevel.Information, "Error during KeepAlive caught - Trying to realese the Mutex");
                            // Releasing a mutex this thread does not own throws, which happens
                            // when the exception came after the release above; the inner catch
                            // absorbs exactly that case.
                            _mutex.ReleaseMutex();
                            LoggerService.LogMessage(LogLevel.Information, "Error during KeepAlive caught - Released Mutex");
                        }
                        catch
                        {
                            LoggerService.LogMessage(LogLevel.Information, "Error during KeepAlive caught - Mutex was already released");
                        }

                        // Any other failure ends this loop for good; no new keepalive task is
                        // started on this path.
                        ConnectionDied();
                        LoggerService.LogError(e.StackTrace.ToString());
                        break;
                    }
                }
            }
            //Once the token is cancelled a OperationCanceledException is thrown and caught, ending the main try
            //Memory is managed automatically by the class container
            catch (OperationCanceledException e)
            {
                // Cancellation is only checked at the top of each pass, so after CancelKeepAlive
                // the running pass, including its 5 second delay, completes first. A new token
                // source and task are then created right away, so cancelling pauses the keepalive
                // rather than stopping it.
                LoggerService.LogMessage(LogLevel.Information, "OperationCanceledException thrown with message: " + e.Message);
                // After the loop restarts
                StartKeepAlive();
            }
        }

        //Function called when the hardware stops responding to keepalive OPCode 
        private void ConnectionDied()
        {
            // Set before raising the event so handlers already see the connection as dead. The
            // handlers run on the keepalive thread.
            _connectionDead = true;
            LoggerService.LogMessage(LogLevel.Information, "Invoking ConnectionDied event");
            ConnectionDead?.Invoke(this, EventArgs.Empty);
        }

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
    }
}
