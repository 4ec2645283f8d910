/*
 * Talks to a device over a TCP connection. ReadExactly blocks on the network stream until the full
 * count arrives or the read timeout set in OpenPort runs out. RunReadLoop pushes received chunks
 * into the base channel. Writes go through SendAsync under a semaphore, and Send blocks on it.
 * ClosePort closes the client and creates a new one, so OpenPort can connect again afterwards.
 */
using System;
using System.Buffers;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TalleZa
{
    internal class TcpTransport : TransportBase
    {
        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Seconds; OpenPort turns this into the stream's ReadTimeout.
        /// </summary>
        private readonly int _timeout;

        private TcpClient? _client;
        /// <summary>
        /// Null until OpenPort succeeds; SendAsync checks it.
        /// </summary>
        private NetworkStream _stream;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private CancellationTokenSource? _cts;

        public TcpTransport(string host,
                            int port,
                            int timeout = 5,
                            ILogger? log = null)
            : base($"tcp:{host}:{port}", log)
        {
            _host = host;
            _port = port;
            _timeout = timeout;
            _client = new TcpClient();
        }

        public override bool OpenPort(out API_Error error, CancellationToken ct = default)
        {
            error = API_Error.NO_ERROR;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                _client.Connect(_host, _port);
                _stream = _client.GetStream();
                // The default of 5 gives 5000 ms.
                _stream.ReadTimeout = _timeout * 1000; // as long as SerialTransport waits for its bytes
                IsPortOpen = true;
            }
            catch (Exception e)
            {
                _log?.LogError(e.Message);
                error = API_Error.PORT_CLOSED;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads exactly <paramref name="numberOfBytes"/> bytes from the stream, waiting at most the read timeout
        /// </summary>
        public override byte[] ReadExactly(int numberOfBytes, out API_Error error)
        {
            if (EvneRexAPI_ErrorHandler.Check(new bool[] { IsPortOpen }, new API_Error[] { API_Error.PORT_CLOSED }, out error, false).IsValid == false)
                return Array.Empty<byte>();
            byte[] buffer = new byte[numberOfBytes];
            try
            {
                // Stream.ReadExactly keeps reading until the buffer is full. A timeout, or a
                // connection closed mid-read, arrives as an IOException (EndOfStreamException
                // derives from it) and becomes NO_BYTES.
                _stream.ReadExactly(buffer);
            }
            catch (IOException e)
            {
                _log?.LogError(e.Message);
                error = API_Error.NO_BYTES;
                return Array.Empty<byte>();
            }
            return buffer;
        }
        private async Task RunReadLoop(CancellationToken ct)
        {
            var buffer = new byte[4096];

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    int read = await _stream.ReadAsync(buffer.AsMemory(), ct)
                                             .ConfigureAwait(false);
                    if (read == 0) break;          // remote closed

                    PublishReceived(buffer.AsMemory(0, read));
                }
            }
            catch (OperationCanceledException) { }   // expected on Close
            catch (Exception ex)
            {
                _log?.LogError(ex, "TCP read loop failed");
            }
            finally
            {
                // Marks the port closed and completes the channel, so ReceiveAsync consumers
                // finish after draining it.
                IsPortOpen = false;
                _incoming.Writer.TryComplete();
            }
        }
        public override async Task<API_Error> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            // Unlike the serial transport, write failures are not turned into error codes;
            // exceptions from the stream reach the caller.
            if (_stream is null)
                throw new InvalidOperationException("Not open");
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _stream.WriteAsync(data, ct).ConfigureAwait(false);
                await _stream.FlushAsync(ct).ConfigureAwait(false);
                return API_Error.NO_ERROR;
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public override API_Error Send(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            // Blocks the calling thread until the asynchronous write finishes; exceptions come
            // straight out of GetResult.
            return SendAsync(data, ct).GetAwaiter().GetResult();
        }

        public override bool ClosePort(out API_Error error)
        {
            error = API_Error.NO_ERROR;
            _cts?.Cancel();
            _client?.Close();
            // A closed TcpClient cannot connect again, so a new instance is ready for the next
            // OpenPort.
            _client = new TcpClient();
            IsPortOpen = false;
            return true;
        }

        public override void ClearPortBuffers()
        {
            // Reads and discards 4096-byte chunks while the socket reports available data; data
            // arriving after that is left alone.
            while (IsPortOpen && _stream.DataAvailable)
                _stream.Read(new byte[4096]);
        }
    }
}
