/*
 * Checks that DeviceFactory.Create picks the class from the friendly name alone, ignoring case.
 * /dev/null is never opened, since Open is not called.
 */
using iolib.DeviceImplementations;
using Xunit;

namespace iolib.Tests
{
    public class DeviceFactoryTests
    {
        [Theory]
        [InlineData("Cyvotro_Lite_FREQ", typeof(v11_BinaryDevice))]
        [InlineData("cyvotro_lite-Medical", typeof(v11_BinaryDevice))]
        [InlineData("Cyvotro USB", typeof(v10_TextDevice))]
        public void CreatePicksTheProtocolByFriendlyName(string friendlyName, System.Type expected)
        {
            var device = DeviceFactory.Create(new DeviceDescription { PortName = "/dev/null", FriendlyName = friendlyName });

            Assert.IsType(expected, device);
        }
    }
}
