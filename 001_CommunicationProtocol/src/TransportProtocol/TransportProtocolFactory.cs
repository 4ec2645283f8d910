namespace TalleZa
{
    internal class TransportProtocolFactory
    {
        public static ITransport CreateTransportProtocol(TransportProtocol transportProtocol, string port, int baudRate)
        {
            switch (transportProtocol)
            {
                case TransportProtocol.TCP:
                    return new TcpTransport("", 0);
                case TransportProtocol.Serial:
                    return new SerialTransport(port, baudRate);
            }
            return new InMemoryTransport();
        }
    }
}
