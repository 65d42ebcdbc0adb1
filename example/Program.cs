/*
 * Reads and prints a device's identity and state from the command line. The friendly name picks
 * the protocol class, and the port is opened. A session key is exchanged first; then the serial,
 * protocol and firmware versions, status flags and activations are printed. The port is closed in
 * finally, even when a call throws.
 */
using System;
using System.Linq;
using System.Text;
using iolib;

namespace Example
{
    /// <summary>
    /// Example.exe PORT FRIENDLY_NAME: reads a device's serial, versions, status and activations.
    /// </summary>
    public static class Program
    {
        // The example's session secret and salts; the device stand-in knows the same by default.
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("example-secret");
        private static readonly byte[] DefaultSalt = Encoding.ASCII.GetBytes("example-default-salt");
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("example-salt");

        public static void Main(string[] args)
        {
            var device = DeviceFactory.Create(new DeviceDescription { PortName = args[0], FriendlyName = args[1] });

            device.Open();
            try
            {
                // The key exchange comes first because encrypted commands need the key it sets.
                Console.WriteLine("Key exchange: {0}", device.SetAesKey(Key, DefaultSalt, Salt));
                Console.WriteLine("Serial: {0}", device.GetSerial());
                Console.WriteLine("Protocol version: {0}", device.GetProtocolVersion());
                Console.WriteLine("Firmware version: {0}", device.GetVersion());

                var status = device.GetStatus();
                Console.WriteLine("Active: {0}, blocked: {1}, phones connected: {2}", status.IsActive, status.IsBlocked, status.IsPhonesConnected);

                // GetActivationInfo may give null when there are no activations, so an empty
                // sequence is used in its place.
                foreach (var activation in device.GetActivationInfo() ?? Enumerable.Empty<ActivationInfo>())
                    Console.WriteLine("Activation {0}: {1:yyyy-MM-dd HH:mm}", activation.Index, activation.Date);
            }
            finally
            {
                device.Close();
            }
        }
    }
}
