using System;
using System.Linq;
using System.Text;
using System.Threading;
using DeviceStandIn;
using Xunit;

namespace iolib.Tests
{
    public class TextDeviceTests
    {
        /// <summary>
        /// All tests connect through this helper so the line is always built the same way; the
        /// caller owns the returned line and must dispose it.
        /// </summary>
        private static StandInLine Connect(TextStandIn standIn)
        {
            return new StandInLine(standIn, "Cyvotro USB");
        }

        [Fact]
        public void OpenIsConnectedClose()
        {
            using (var line = Connect(new TextStandIn()))
            {
                Assert.True(line.Device.IsConnected());
                // Closing from the device side, inside the using block, must flip IsConnected to
                // false before the line itself is disposed.
                line.Device.Close();
                Assert.False(line.Device.IsConnected());
            }
        }

        [Fact]
        public void GetSerial()
        {
            using (var line = Connect(new TextStandIn { Serial = "CY-4242" }))
                Assert.Equal("CY-4242", line.Device.GetSerial());
        }

        [Theory]
        [InlineData("1.5", "1.5")]
        [InlineData("1.0", "1.0")] // a 1.0 device answers "#ERROR:"
        public void GetProtocolVersion(string protocol, string expected)
        {
            using (var line = Connect(new TextStandIn { Protocol = new Version(protocol) }))
                Assert.Equal(new Version(expected), line.Device.GetProtocolVersion());
        }

        [Theory]
        [InlineData("1.4", "FREQ_1.4_2.0.1")]
        [InlineData("1.3", "UNKNOWN")]
        public void GetVersionFromProtocol14(string protocol, string expected)
        {
            using (var line = Connect(new TextStandIn { Protocol = new Version(protocol), Firmware = "FREQ_1.4_2.0.1" }))
                Assert.Equal(expected, line.Device.GetVersion());
        }

        [Fact]
        public void GetStatus()
        {
            var standIn = new TextStandIn { IsBlocked = true };
            // The activation list is emptied here, and the test expects IsActive to be false with
            // it empty.
            standIn.Activations.Clear();
            using (var line = Connect(standIn))
            {
                var status = line.Device.GetStatus();
                Assert.False(status.IsActive);
                Assert.True(status.IsBlocked);
            }
        }

        [Fact]
        public void GetActivationInfo()
        {
            using (var line = Connect(new TextStandIn { Protocol = new Version(1, 2) }))
            {
                var activations = line.Device.GetActivationInfo().ToArray();
                Assert.Equal(new[] { 1, 2 }, activations.Select(a => a.Index));
                Assert.Equal(new[] { new DateTime(2026, 3, 12, 10, 30, 0), new DateTime(2026, 4, 2, 9, 5, 0) }, activations.Select(a => a.Date));
            }
        }

        [Fact]
        public void GetActivationInfoIsEmptyBelowProtocol12()
        {
            using (var line = Connect(new TextStandIn { Protocol = new Version(1, 1) }))
                Assert.Empty(line.Device.GetActivationInfo());
        }

        [Fact]
        public void BlockLocksThenUnlocksWithTheCode()
        {
            var standIn = new TextStandIn { Protocol = new Version(1, 3) };
            using (var line = Connect(standIn))
            {
                // Locking passes no code (null); only unlocking is checked against a code.
                Assert.True(line.Device.Block(true, null));
                Assert.True(standIn.IsBlocked);
                Assert.False(line.Device.Block(false, "WRONG-CODE"));
                Assert.True(standIn.IsBlocked);
                Assert.True(line.Device.Block(false, standIn.UnblockCode));
                Assert.False(standIn.IsBlocked);
            }
        }

        /// <summary>
        /// Protocol 1.2 can unlock but not lock, so the block=true row throws; 1.1 can do neither,
        /// so the unlock row throws too.
        /// </summary>
        [Theory]
        [InlineData("1.2", true)]
        [InlineData("1.1", false)]
        public void BlockNeedsProtocol13ToLockAnd12ToUnlock(string protocol, bool block)
        {
            var standIn = new TextStandIn { Protocol = new Version(protocol) };
            using (var line = Connect(standIn))
                Assert.Throws<InvalidOperationException>(() => line.Device.Block(block, standIn.UnblockCode));
        }

        [Fact]
        public void WriteReachesTheDevice()
        {
            var standIn = new TextStandIn();
            using (var line = Connect(standIn))
            {
                line.Device.Write(Encoding.ASCII.GetBytes("$LOCK:\r\n"));
                // The new state is polled for up to 5000 ms; SpinUntil returns false on timeout,
                // which fails the assert.
                Assert.True(SpinWait.SpinUntil(() => standIn.IsBlocked, 5000));
            }
        }
    }
}
