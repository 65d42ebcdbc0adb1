using iolib.DeviceImplementations;

namespace iolib
{
    public static class DeviceFactory
    {
        /// <summary>
        /// A "Cyvotro_Lite" device speaks the binary protocol; every other one the text protocol.
        /// </summary>
        public static ICyvotroDevice Create(DeviceDescription deviceDesc)
        {
            if (deviceDesc.FriendlyName.ToLower().Contains("Cyvotro_Lite".ToLower()))
                return new v11_BinaryDevice(deviceDesc);

            return new v10_TextDevice(deviceDesc);
        }
    }
}
