/*
 * Reads an 11-byte message by default: the opcode at byte 0, a two-byte length at bytes 1-2, an
 * Int32 value at bytes 3-6 and an Int32 delta time at bytes 7-10. GetDeltaTime and ToString both
 * reload the deltaTime field from those last four bytes.
 */
namespace TalleZa
{
    public struct Packet
    {
        public byte[] content;
        public int deltaTime;

        public Packet(int size = 11)
        {
            deltaTime = 0;
            content = new byte[size];
        }

        public int GetDeltaTime()
        {
            return deltaTime = BitConverter.ToInt32(content, 7);
        }

        public override string ToString()
        {
            OPCode opCode = (OPCode)content[0];
            // Byte 2 is the high byte, so bytes 0x10 and 0x01 give 0x0110, or 272.
            int length = ((content[2] & 0xFF) << 8) | (content[1] & 0xFF);
            int value = BitConverter.ToInt32(content, 3);
            deltaTime = BitConverter.ToInt32(content, 7);

            return $"Received message with OPCode {opCode} with length {length}. The value is {value} and the deltaTime is {deltaTime}";
        }
    }
}
