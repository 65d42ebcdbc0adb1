namespace iolib
{
    /// <summary>
    /// The port a device is on and the name it reports, which picks its protocol.
    /// </summary>
    public class DeviceDescription
    {
        public string PortName { get; set; }
        public string FriendlyName { get; set; }
    }
}
