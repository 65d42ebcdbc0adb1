namespace iolib
{
    public class DeviceStatus
    {
        public bool IsActive { get; set; }
        public bool IsBlocked { get; set; }
        public bool IsPhonesConnected { get; set; }

        /// <summary>
        /// Reads the 2-byte status block: byte 0 holds the active (bit 0) and blocked (bit 1)
        /// flags, byte 1 the phones-connected flag (bit 0).
        /// </summary>
        public DeviceStatus(byte[] data)
        {
            IsActive = (data[0] & 1) != 0;
            IsBlocked = (data[0] & 2) != 0;
            IsPhonesConnected = (data[1] & 1) != 0;
        }
    }
}
