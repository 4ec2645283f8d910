namespace TalleZa
{
    /// <summary>
    /// Describes one value of a streaming packet as the StreamInfo section of the device JSON states it
    /// </summary>
    public struct StreamingDataPacket
    {
        public string name;
        public string unit;
        public Type t;
    }
}
