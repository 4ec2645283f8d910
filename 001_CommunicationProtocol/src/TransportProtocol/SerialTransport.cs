/*
 * Talks to a device over a serial port in two ways. ReadExactly polls the driver's receive buffer
 * until the requested count is queued and then reads it directly. RunReadLoop pushes whatever
 * chunks arrive into the base-class channel. Send and SendAsync share one semaphore so frames are
 * not interleaved. OpenPort has to run before reading or writing, and ClosePort cancels the token
 * source and disposes the port.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;


namespace TalleZa
{
    internal class SerialTransport : TransportBase
    {
        /// <summary>
        /// Seconds that WaitForNBytes keeps polling, separate from the port's own 500 ms read and
        /// write timeouts.
        /// </summary>
        private int timeOut;

        public SerialTransport(string portName,
                               int baudRate,
                               int timeout = 5,
                               ILogger? log = null)
                : base("serial:" + portName, log)
        {
            timeOut = timeout;
            _serialPort = new SerialPort(portName, baudRate)
            {
                ReadTimeout = 500,
                WriteTimeout = 500,
                BaudRate = baudRate,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One
            };
        }
        public SerialPort _serialPort;
        private CancellationTokenSource? _cts;
        /// <summary>Check at intervals until at least <paramref name="bytes"/> are queued.</summary>
        public bool WaitForNBytes(int bytes, out API_Error error)
        {
            // A closed port fails at once with PORT_CLOSED instead of spinning for the full
            // timeout.
            if (EvneRexAPI_ErrorHandler.Check(new bool[] { _serialPort.IsOpen }, new API_Error[] { API_Error.PORT_CLOSED }, out error, false).IsValid == false)
                return false;
            // Polls BytesToRead until enough bytes are queued or timeOut seconds pass. With the
            // default of 5 it waits up to 5 s and then reports NO_BYTES.
            bool result = SpinWait.SpinUntil(() => _serialPort.BytesToRead >= bytes, TimeSpan.FromSeconds(timeOut));
            if (!result)
                error = API_Error.NO_BYTES;
            return result;
        }
        public override byte[] ReadExactly(int bytesToRead, out API_Error error)
        {
            if (EvneRexAPI_ErrorHandler.Check(new bool[] { _serialPort.IsOpen }, new API_Error[] { API_Error.PORT_CLOSED }, out error, false).IsValid == false)
                return Array.Empty<byte>();
            if (EvneRexAPI_ErrorHandler.Check(new bool[] { WaitForNBytes(bytesToRead, out API_Error e0) }, new API_Error[] { API_Error.NO_BYTES }, out error, false).IsValid == false) // Warte bis alle bytes am empfangspuffer vorhanden sind
                return Array.Empty<byte>();
            // The wait above has already seen the requested count in the driver buffer, so a
            // single Read call is made, with the 500 ms ReadTimeout behind it.
            byte[] buffer = new byte[bytesToRead];
            _serialPort.Read(buffer, 0, bytesToRead);                                    // Auslesen   
            return buffer;
        }
        public override bool OpenPort(out API_Error error, CancellationToken ct = default)
        {
            try
            {
                _serialPort.Open();
                IsPortOpen = true;
                // The linked source can be cancelled by ClosePort as well as by the caller's
                // token.
                _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

                // Discarding both buffers right after opening drops bytes left over from an
                // earlier session.
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();
            }
            catch (Exception e)
            {
                // Any failure to open is logged and reported as PORT_CLOSED.
                _log?.LogError(e.Message);
                error = API_Error.PORT_CLOSED;
                return false;
            }
            error = API_Error.NO_ERROR;
            return true;
        }
        private async Task RunReadLoop(CancellationToken ct)
        {
            var buf = new byte[1024];
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    int read = await _serialPort.BaseStream.ReadAsync(
                                   buf, 0, buf.Length, ct).ConfigureAwait(false);

                    if (read == 0) continue;          // not expected on USB

                    PublishReceived(buf.AsMemory(0, read));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _log?.LogError(ex, "Serial read loop");
            }
            finally
            {
                // However the loop ends, the port is marked closed and the channel completed,
                // which ends any ReceiveAsync enumeration once the queued chunks are used up.
                IsPortOpen = false;
                _incoming.Writer.TryComplete();
            }
        }
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        public override async Task<API_Error> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            // The lock is awaited outside the try, so cancellation while waiting throws to the
            // caller instead of becoming an error code.
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _serialPort.BaseStream.WriteAsync(data, ct).ConfigureAwait(false);
                await _serialPort.BaseStream.FlushAsync(ct).ConfigureAwait(false);
                return API_Error.NO_ERROR;
            }
            catch(Exception e)
            {
                // Cancellation during the write is also caught here and reported as PORT_CLOSED.
                if(e is InvalidOperationException || e is NotSupportedException)
                    return API_Error.BAD_COMMUNICATION;
                return API_Error.PORT_CLOSED;
            }
            finally
            {
                _writeLock.Release();
            }
        }
        public override API_Error Send(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            // On a closed port the check's first error, PORT_CLOSED, is returned without taking
            // the lock.
            ValidationResult result = EvneRexAPI_ErrorHandler.Check(new bool[] { _serialPort.IsOpen }, new API_Error[] { API_Error.PORT_CLOSED }, out API_Error portError, false);
            if (result.IsValid == false)
                return result.Errors.First();
            try
            {
                _writeLock.Wait(); // the same lock as SendAsync, so that frames sent both ways don't interleave
                _serialPort.Write(data.ToArray(), 0, data.Length);
            }
            catch (IOException)
            {
                // An I/O failure during the write becomes CONNECTION_LOST. Any other exception,
                // including a write timeout, becomes BAD_COMMUNICATION.
                return API_Error.CONNECTION_LOST;
            }
            catch (Exception)
            {
                return API_Error.BAD_COMMUNICATION;
            }
            finally
            {
                _writeLock.Release();
            }
            return API_Error.NO_ERROR;
        }
        public override bool ClosePort(out API_Error error)
        {
            error = API_Error.NO_ERROR;
            // Cancelling comes first, so work tied to _cts is stopped before the port is disposed.
            _cts?.Cancel();
            try
            {
                if (_serialPort.IsOpen)
                    _serialPort.Dispose();

            }
            catch (IOException e)
            {
                Trace.WriteLine(e.Message);
                error = API_Error.PORT_CLOSED;
            }
            // Even when disposing fails, the port is marked closed and true is returned, with the
            // error set to PORT_CLOSED.
            IsPortOpen = false;
            return true;
        }

        public override void ClearPortBuffers()
        {
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
            // ReadExisting also takes any bytes still readable after the discards.
            _serialPort.ReadExisting();
        }
    }
}
