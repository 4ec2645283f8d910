// Part of the stand-in for FluentModbus: the CRC-16/Modbus of an RTU frame, sent low byte first.
namespace FluentModbus
{
    internal static class ModbusCrc
    {
        public static ushort Compute(ReadOnlySpan<byte> data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public static byte[] Append(byte[] frame)
        {
            ushort crc = Compute(frame);
            return [.. frame, (byte)crc, (byte)(crc >> 8)];
        }

        public static bool IsValid(ReadOnlySpan<byte> frame)
            => frame.Length > 2 && Compute(frame[..^2]) == (frame[^2] | frame[^1] << 8);
    }
}
