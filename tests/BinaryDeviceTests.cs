using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DeviceStandIn;
using iolib.DeviceImplementations;
using Xunit;

namespace iolib.Tests
{
    public class BinaryDeviceTests
    {
        private static StandInLine Connect(BinaryStandIn standIn, string friendlyName = "Cyvotro_Lite_FREQ")
        {
            var line = new StandInLine(standIn, friendlyName);
            Assert.Equal(0, line.Device.SetAesKey(Encoding.ASCII.GetBytes("example-secret"),
                Encoding.ASCII.GetBytes("example-default-salt"), Encoding.ASCII.GetBytes("example-salt")));
            return line;
        }

        [Theory]
        [InlineData("example-secret", true)]
        [InlineData("another-secret", false)]
        public void SetAesKeyLetsEncryptedCommandsThroughOnlyWithTheSharedSecret(string secret, bool accepted)
        {
            var standIn = new BinaryStandIn { Secret = Encoding.ASCII.GetBytes(secret) };
            standIn.ActivationCodes.Add("ABC123");
            using (var line = Connect(standIn))
                Assert.Equal(accepted, line.Device.Activate("ABC123"));
        }

        [Fact]
        public void GetSerialVersionAndProtocolVersion()
        {
            using (var line = Connect(new BinaryStandIn { Serial = "CY-4242", Firmware = "3.1.4", ProtocolVersion = 3 }))
            {
                Assert.Equal("CY-4242", line.Device.GetSerial());
                Assert.Equal("3.1.4", line.Device.GetVersion());
                // The reply's version byte 3 comes back as Version 3.0.
                Assert.Equal(new Version(3, 0), line.Device.GetProtocolVersion());
            }
        }

        [Fact]
        public void GetStatus()
        {
            var standIn = new BinaryStandIn { IsBlocked = true };
            standIn.Activations.Clear();
            using (var line = Connect(standIn))
            {
                var status = line.Device.GetStatus();
                Assert.False(status.IsActive);
                Assert.True(status.IsBlocked);
                Assert.True(status.IsPhonesConnected);
            }
        }

        [Fact]
        public void InitCodesThenActivateOnceThenGetActivationInfo()
        {
            var standIn = new BinaryStandIn();
            standIn.Activations.Clear();
            using (var line = Connect(standIn))
            {
                Assert.True(line.Device.InitCodes("CY-0002", new[] { "ABC123", "DEF456" }, "UNBLOCK-0002"));
                Assert.Equal("UNBLOCK-0002", standIn.UnblockCode);

                Assert.True(line.Device.Activate("DEF456"));
                Assert.False(line.Device.Activate("DEF456"));
                Assert.False(line.Device.Activate("XYZ789"));
                // A code one character short is expected to throw rather than return false.
                Assert.Throws<InvalidOperationException>(() => line.Device.Activate("ABC12"));

                var activation = line.Device.GetActivationInfo().Single();
                // Index 1 because the list was cleared before this single activation.
                Assert.Equal(1, activation.Index);
                Assert.InRange((DateTime.Now - activation.Date).TotalSeconds, 0, 65);
            }
        }

        [Fact]
        public void BlockLocksThenUnlocksWithTheUnblockCode()
        {
            var standIn = new BinaryStandIn();
            using (var line = Connect(standIn))
            {
                Assert.True(line.Device.Block(true, ""));
                Assert.True(line.Device.GetStatus().IsBlocked);

                // A code shorter than the 12-character unblock code throws; one of the right
                // length that does not match is refused.
                Assert.Throws<InvalidOperationException>(() => line.Device.Block(false, "UNBLOCK"));
                Assert.False(line.Device.Block(false, "UNBLOCK-9999"));
                Assert.True(line.Device.Block(false, standIn.UnblockCode));
                Assert.False(line.Device.GetStatus().IsBlocked);
            }
        }

        [Fact]
        public void SetSystemTimeThenGetSystemTime()
        {
            using (var line = Connect(new BinaryStandIn()))
            {
                Assert.True(line.Device.SetSystemTime(new DateTime(2030, 5, 6, 7, 8, 0)));
                Assert.Equal(new DateTime(2030, 5, 6, 7, 8, 0), line.Device.GetSystemTime());
            }
        }

        [Fact]
        public void MemoryCleanForgetsActivations()
        {
            using (var line = Connect(new BinaryStandIn()))
            {
                Assert.True(line.Device.MemoryClean());
                // After the clean the device has no activations, and the test expects null, not an
                // empty sequence.
                Assert.Null(line.Device.GetActivationInfo());
            }
        }

        [Fact]
        public void MeasureOnlyInsideASession()
        {
            var standIn = new BinaryStandIn();
            using (var line = Connect(standIn))
            {
                Assert.Throws<InvalidOperationException>(() => line.Device.WriteMeasureCommand());

                line.Device.InitUrmium();
                Assert.True(standIn.InSession);
                line.Device.WriteMeasureCommand();
                Assert.Equal(14, standIn.LastCommand);
                line.Device.FinishUrmium();
                Assert.False(standIn.InSession);
            }
        }

        [Fact]
        public void MeasureWithoutPhonesShowsTheFormAndSendsNoMeasurement()
        {
            var standIn = new BinaryStandIn { IsPhonesConnected = false };
            var shown = false;
            // ShowDialog blocks in its own message loop. This Idle handler runs inside that loop
            // and closes the form; without it the test would hang. ToList copies OpenForms before
            // forms are closed.
            EventHandler close = (sender, e) =>
            {
                foreach (var form in Application.OpenForms.OfType<BioInductorForm>().ToList())
                {
                    shown = true;
                    form.Close();
                }
            };

            using (var line = Connect(standIn))
            {
                line.Device.InitUrmium();
                Application.Idle += close;
                try
                {
                    Assert.Throws<BioInductorException>(() => line.Device.WriteMeasureCommand());
                }
                finally
                {
                    // Removed in finally so the handler cannot close forms in later tests.
                    Application.Idle -= close;
                }
                Assert.True(shown);
                // The last command seen is the status query (1), so no measurement (14) was sent
                // once the phones were found missing.
                Assert.Equal(1, standIn.LastCommand);
            }
        }

        [Fact]
        public void MedicalRunsAtOneMillionBaud()
        {
            // This friendly name selects the medical variant at 1,000,000 baud. Reading the serial
            // shows the exchange still works at that setting.
            using (var line = Connect(new BinaryStandIn(), "Cyvotro_Lite-Medical"))
            {
                Assert.True(line.Device.IsMedical);
                Assert.Equal(1000000, ((v11_BinaryDevice)line.Device).BaudRate);
                Assert.Equal("CY-0001", line.Device.GetSerial());
            }
        }

        [Fact]
        public void WriteReachesTheDevice()
        {
            var standIn = new BinaryStandIn();
            using (var line = Connect(standIn))
            {
                // Command 5 (MemoryClean) with no data: 0x55, version 0, command 5, result 0, length 0, checksum 0x5A.
                line.Device.Write(new byte[] { 0x55, 0, 5, 0, 0, 0, 0x5A });
                Assert.True(SpinWait.SpinUntil(() => standIn.Activations.Count == 0, 5000));
            }
        }
    }
}
