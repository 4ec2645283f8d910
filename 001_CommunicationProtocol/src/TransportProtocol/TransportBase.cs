/*
 * Shared base for the transports. It holds the name, the open flag and an unbounded channel.
 * Derived classes fill the channel through PublishReceived, and consumers drain it chunk by chunk
 * with ReadExactly or as an async stream with ReceiveAsync. Disposal closes the port through the
 * derived ClosePort and then completes the channel.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace TalleZa
{
    internal abstract class TransportBase : ITransport, IAsyncDisposable
    {
        protected readonly ILogger? _log;
        // ────────────── life-cycle API ──────────────
        public string Name { get; }              /* e.g. "tcp:192.168.0.5" */
        public bool IsPortOpen { get; protected set; }

        // derived classes implement these
        public abstract bool OpenPort(out API_Error error, CancellationToken ct = default);
        public abstract bool ClosePort(out API_Error error);
        public abstract Task<API_Error> SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default);

        public abstract API_Error Send(ReadOnlyMemory<byte> data, CancellationToken ct = default);
        public abstract void ClearPortBuffers();
        // ───────── receive support ─────────
        /// <summary>
        /// Producer-side pipe.  Each derived class appends incoming packets here.
        /// </summary>
        protected readonly Channel<ReadOnlyMemory<byte>> _incoming = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();

        protected TransportBase(string name,
                                ILogger? log = null)
        {
            Name = name;
            _log = log;
        }
        /// <summary>
        /// The default read returns one whole queued chunk whatever numberOfBytes asks for, or an
        /// empty array when nothing is queued. It never waits.
        /// </summary>
        public virtual byte[] ReadExactly(int numberOfBytes, out API_Error error)
        {
            error = API_Error.NO_ERROR;
            if (_incoming.Reader.TryRead(out ReadOnlyMemory<byte> data))
            {

                return data.ToArray();
            }
            else return Array.Empty<byte>();
        }
        public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReceiveAsync(
                [EnumeratorCancellation] CancellationToken ct = default)
        {
            var reader = _incoming.Reader;
            // Ends when the writer is completed and every queued chunk has been yielded;
            // cancelling ct throws out of WaitToReadAsync.
            while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (reader.TryRead(out var packet))
                {
                    yield return packet;
                }
            }
        }

        /// <summary>Called by derived classes to push incoming data.</summary>
        protected void PublishReceived(ReadOnlyMemory<byte> data)
            => _incoming.Writer.TryWrite(data);


        // default dispose closes the port and completes the incoming pipe
        public virtual ValueTask DisposeAsync()
        {
            ClosePort(out _);
            // Completing after ClosePort ends any ReceiveAsync loop, even when the derived class
            // did not complete the channel itself.
            _incoming.Writer.TryComplete();
            return ValueTask.CompletedTask;
        }
    }
}
