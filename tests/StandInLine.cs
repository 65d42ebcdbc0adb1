using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DeviceStandIn;

namespace iolib.Tests
{
    /// <summary>
    /// A fresh pair of pseudo-terminals from socat: the device stand-in answers on one end, and a
    /// device from DeviceFactory is opened on the other.
    /// </summary>
    public sealed class StandInLine : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process socat;
        private readonly StandIn standIn;

        public ICyvotroDevice Device { get; }

        public StandInLine(StandIn standIn, string friendlyName)
        {
            Directory.CreateDirectory(dir);
            // raw,echo=0 keeps bytes unchanged and stops the pty echoing a request back into the
            // device's reads.
            socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,link={0}/device pty,raw,echo=0,link={0}/standin", dir)) { UseShellExecute = false });
            if (!SpinWait.SpinUntil(() => File.Exists(dir + "/device") && File.Exists(dir + "/standin"), 5000))
                throw new TimeoutException("socat made no pseudo-terminals");

            this.standIn = standIn;
            standIn.Start(dir + "/standin");

            Device = DeviceFactory.Create(new DeviceDescription { PortName = dir + "/device", FriendlyName = friendlyName });
            Device.Open();
        }

        public void Dispose()
        {
            Device.Close();
            standIn.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
