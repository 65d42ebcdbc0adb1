// Stand-in for the device at the other end of the serial line: the device is a host that these
// machines lack. It opens its end of the line with SerialPort and answers each request as the
// device would, from state that the requests change. It is written from the protocols' own
// description and calls none of iolib's code.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace DeviceStandIn
{
    public abstract class StandIn : IDisposable
    {
        public string Serial { get; set; } = "CY-0001";
        public string UnblockCode { get; set; } = "UNBLOCK-0001";
        public bool IsBlocked { get; set; }
        public SortedDictionary<int, DateTime> Activations { get; } = new SortedDictionary<int, DateTime>
        {
            { 1, new DateTime(2026, 3, 12, 10, 30, 0) },
            { 2, new DateTime(2026, 4, 2, 9, 5, 0) }
        };

        private SerialPort port;
        private Thread thread;
        private volatile bool running;

        public void Start(string portName)
        {
            port = new SerialPort(portName) { ReadTimeout = 100 };
            port.Open();
            running = true;
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Collects the bytes of a request until Answer makes a reply of them, and sends it.
        /// </summary>
        private void Serve()
        {
            var request = new List<byte>();
            while (running)
            {
                try
                {
                    request.Add((byte)port.ReadByte());
                }
                catch (TimeoutException)
                {
                    continue;
                }

                var reply = Answer(request);
                if (reply == null)
                    continue;

                request.Clear();
                port.Write(reply, 0, reply.Length);
            }
        }

        /// <summary>
        /// The reply to a whole request, or null while the request is not yet whole.
        /// </summary>
        protected abstract byte[] Answer(List<byte> request);

        public void Dispose()
        {
            running = false;
            thread.Join();
            port.Close();
        }
    }
}
