namespace TalleZa
{
    internal class TransportProtocolFactory
    {
        public static ITransport CreateTransportProtocol(TransportProtocol transportProtocol, string port, int baudRate)
        {
            switch (transportProtocol)
            {
                case TransportProtocol.TCP:
                    string[] hostAndPort = port.Split(':');
                    return new TcpTransport(hostAndPort[0], int.Parse(hostAndPort[1]));
                case TransportProtocol.Serial:
                    return new SerialTransport(port, baudRate);
            }
            return new InMemoryTransport();
        }
    }
}
