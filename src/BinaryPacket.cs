namespace iolib.DeviceImplementations
{
    /// <summary>
    /// A reply of the binary protocol. DataBlock is null when the reply carries no data.
    /// </summary>
    internal class BinaryPacket
    {
        public byte Version { get; set; }
        public byte ResultCode { get; set; }
        public byte[] DataBlock { get; set; }
    }
}
