/*
 * Picks the transport from the protocol setting. TCP expects port as "host:port". Serial uses port
 * as the port name together with baudRate. Any other value gives the in-memory simulator, which
 * ignores port, baud rate and timeout.
 */
namespace TalleZa
{
    internal class TransportProtocolFactory
    {
        public static ITransport CreateTransportProtocol(TransportProtocol transportProtocol, string port, int baudRate, int timeout)
        {
            switch (transportProtocol)
            {
                case TransportProtocol.TCP:
                    // A string without a colon, or with a non-numeric port part, makes the
                    // indexing or int.Parse throw.
                    string[] hostAndPort = port.Split(':');
                    return new TcpTransport(hostAndPort[0], int.Parse(hostAndPort[1]), timeout);
                case TransportProtocol.Serial:
                    return new SerialTransport(port, baudRate, timeout);
            }
            return new InMemoryTransport();
        }
    }
}
