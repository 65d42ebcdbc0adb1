/*
 * Drives a device over a serial port with a line-based ASCII protocol: each request is a
 * '$'-prefixed command ending in CR LF, and each reply is read until a CR and an LF have both
 * arrived, then matched against a regular expression. Open copies fixed settings from
 * SetPortConfig onto the port before opening it. Most queries go through ProcessCommand, which
 * pairs Write with ReadLine. Activate, GetActivationInfo and Block call Write and ReadLine
 * directly because they build their commands or parse their replies themselves. Several methods
 * first ask for the protocol version and choose a command format, or refuse the call, from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using iolib.Cryptography;
using MessageBox = System.Windows.MessageBox;

namespace iolib.DeviceImplementations
{
    internal class v10_TextDevice : ICyvotroDevice
    {
        private const byte CMD_SYMBOL = (byte)'$';
        private const byte RESP_SYMBOL = (byte)'#';

        private const string CMD_SRN = "$SRN\r\n";
        private const string CMD_PROTO = "$PROTO\r\n";
        /// <summary>
        /// Sent only when the device reports protocol 1.4 or later.
        /// </summary>
        private const string CMD_VERSION = "$VERSION:\r\n";

        private const string CMD_STATUS = "$STATUS:\r\n";
        private const string CMD_STATUS_1_1 = "$STATUS:\r\n";

        /// <summary>
        /// Has no line ending of its own; Activate appends the code, and for some versions a
        /// timestamp, each followed by CR LF.
        /// </summary>
        private const string CMD_ACTIVATION = "$ACTIVATE:";
        /// <summary>
        /// Used instead of CMD_ACTIVATION when the device already lists at least one activation.
        /// </summary>
        private const string CMD_ACTIVATIONPROLONG = "$ACT:";
        private const string CMD_ACTIVEINFORM = "$ACTIVINFORM:\r\n";

        private const string CMD_LOCK = "$LOCK:\r\n";
        /// <summary>
        /// The {0} placeholder receives the unblock code through string.Format.
        /// </summary>
        private const string CMD_UNLOCK = "$UNLOCK:{0}\r\n";

        public const string RESP_ERROR = "#ERROR:";

        /// <summary>
        /// The pattern backtracks to the last CR LF, so group 1 is all the serial text before it.
        /// </summary>
        private const string RESP_SRN = "#SRN:(.*)\r\n";
        private const string RESP_PROTO = "#PROTO:([0-9\\.]+)\r\n";
        /// <summary>
        /// A reply such as "Dev_2_1_ 1.0.3" matches, and GetVersion returns the whole match, not a
        /// single group.
        /// </summary>
        private const string RESP_VERSION = @"([\w\s]+)_(\d+)\.(\d+)_(\s*\d+\.\d+\.\d+)";

        /// <summary>
        /// The "#STATUS:" prefix is optional, but the match is anchored at the start. Group 2 is
        /// the active flag and group 3 the blocked flag, so "#STATUS:1;0\r\n" means active and not
        /// blocked.
        /// </summary>
        private const string RESP_STATUS = @"^(#STATUS:){0,1}(\d);(\d)\r\n";
        private const string RESP_STATUS_1_1 = @"^{0,1}(\d);(\d)\r\n";

        /// <summary>
        /// Activate treats a reply containing this word anywhere as success.
        /// </summary>
        private const string RESP_ACTIVATION = "ACTIVATE";
        /// <summary>
        /// Group 1 keeps only digits, dots, spaces and semicolons after "#INFORM:".
        /// GetActivationInfo splits it on ';'.
        /// </summary>
        private const string RESP_ACTIVEINFORM = "#INFORM:([\\s\\.0-9;]*)[\r\n#]{0,2}";

        /// <summary>
        /// "#LOCKED" is not a substring of "#UNLOCKED" because of the '#', so an unlock reply never
        /// passes the lock check.
        /// </summary>
        private const string RESP_LOCK = "#LOCKED";
        private const string RESP_UNLOCK = "#UNLOCKED";

        public bool IsMedical { get; protected set; } = false;
        public DeviceDescription Description { get; protected set; }
        private SerialPort PortHandle { get; set; }

        /// <summary>
        /// Reads and writes use separate locks. One reader and one writer can run at the same time,
        /// but two readers or two writers cannot.
        /// </summary>
        private object ReadLock { get; set; }
        private object WriteLock { get; set; }

        public int ReadTimeout { get; protected set; }
        public int WriteTimeout { get; protected set; }
        public int BaudRate { get; protected set; }
        public byte DataBits { get; protected set; }
        public StopBits StopBits { get; protected set; }
        public Parity Parity { get; protected set; }

        /// <summary>
        /// Only creates the port object. Nothing is configured or opened until Open runs.
        /// </summary>
        public v10_TextDevice(DeviceDescription deviceDesc)
        {
            Description = deviceDesc;
            PortHandle = new SerialPort();
            ReadLock = new object();
            WriteLock = new object();
        }

        /// <summary>
        /// Settings are fixed: 9600 baud, 8 data bits, odd parity, two stop bits and 500 ms read
        /// and write timeouts. IsMedical is always false here.
        /// </summary>
        protected void SetPortConfig()
        {
            IsMedical = false;

            ReadTimeout = 500;
            WriteTimeout = 500;
            DataBits = 8;
            StopBits = StopBits.Two;
            Parity = Parity.Odd;
            BaudRate = 9600;
        }

        #region Public API

        /// <summary>
        /// SetPortConfig must run first because the values below are copied from the properties it
        /// sets. Any exception from SerialPort.Open reaches the caller.
        /// </summary>
        public void Open()
        {
            SetPortConfig();

            PortHandle.BaudRate = BaudRate;

            PortHandle.PortName = Description.PortName;

            PortHandle.ReadTimeout = ReadTimeout;
            PortHandle.WriteTimeout = WriteTimeout;

            PortHandle.DataBits = DataBits;
            PortHandle.StopBits = StopBits;
            PortHandle.Parity = Parity;

            PortHandle.Open();
        }

        public bool IsConnected()
        {
            return PortHandle.IsOpen;
        }

        /// <summary>
        /// Ignores its arguments and returns 0 without contacting the device.
        /// </summary>
        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            return 0;
        }

        /// <summary>
        /// Returns without doing anything when the port is already closed.
        /// </summary>
        public void Close()
        {
            if (PortHandle == null)
                return;

            if (!PortHandle.IsOpen)
                return;

            PortHandle.Close();
        }

        /// <summary>
        /// Returns an empty string when the reply does not match, including when nothing arrives
        /// within the five-second read.
        /// </summary>
        public string GetSerial()
        {
            var respMatch = ProcessCommand(CMD_SRN, RESP_SRN);

            if (respMatch.Success)
                return respMatch.Groups[1].Value;

            return string.Empty;
        }

        /// <summary>
        /// Costs two round trips. Below 1.4, or when the reply does not match, the result is
        /// "UNKNOWN".
        /// </summary>
        public string GetVersion()
        {
            var ver = GetProtocolVersion();

            if (ver >= new Version(1, 4))
            {
                var respMatch = ProcessCommand(CMD_VERSION, RESP_VERSION);

                if (respMatch.Success)
                    return respMatch.Groups[0].Captures[0].Value;
            }

            return "UNKNOWN";
        }

        /// <summary>
        /// The two flags are filled in from the matched digits over a zeroed two-byte buffer. An
        /// unmatched reply throws IOException instead of returning a default status.
        /// </summary>
        public DeviceStatus GetStatus()
        {
            var respMatch = ProcessCommand(CMD_STATUS, RESP_STATUS);

            if (respMatch.Success)
                return new DeviceStatus(new byte[2])
                {
                    IsActive = respMatch.Groups[2].Value == "1",
                    IsBlocked = respMatch.Groups[3].Value == "1"
                };

            throw new IOException();
        }

        /// <summary>
        /// A reply "#PROTO:1.3\r\n" gives 1.3. An unmatched or empty reply falls back to 1.0, which
        /// makes Activate send the bare code and GetActivationInfo return nothing.
        /// </summary>
        public Version GetProtocolVersion()
        {
            var respMatch = ProcessCommand(CMD_PROTO, RESP_PROTO);

            if (respMatch.Success)
                return new Version(respMatch.Groups[1].Value);

            return new Version(1, 0);
        }

        /// <summary>
        /// The version and the activation list are read first. An empty list selects a
        /// first-activation command and a non-empty one selects the prolong command. Versions are
        /// compared exactly, so only 1.0 through 1.5 (or 1.2 through 1.5 for prolonging) produce a
        /// command.
        /// </summary>
        public bool Activate(string activationCode)
        {
            var result = false;

            var protoVer = GetProtocolVersion();
            var actInfo = GetActivationInfo();

            string cmd = string.Empty;

            if (actInfo.Count() == 0)
            {
                if (protoVer == new Version(1, 0))
                    cmd = activationCode + "\r\n";

                if (protoVer == new Version(1, 1))
                    cmd = CMD_ACTIVATION + activationCode + "\r\n";

                // The local time is formatted as "dd.MM.yyyy HH.mm", so 9:05 appears as "09.05"
                // after the date, on a line of its own before the code.
                if (protoVer == new Version(1, 2))
                    cmd = CMD_ACTIVATION + DateTime.Now.ToString("dd.MM.yyyy HH.mm") + "\r\n" + activationCode + "\r\n";

                if (protoVer == new Version(1, 3))
                    cmd = CMD_ACTIVATION + DateTime.Now.ToString("dd.MM.yyyy HH.mm") + "\r\n" + activationCode + "\r\n";

                if (protoVer == new Version(1, 4))
                    cmd = CMD_ACTIVATION + DateTime.Now.ToString("dd.MM.yyyy HH.mm") + "\r\n" + activationCode + "\r\n";

                if (protoVer == new Version(1, 5))
                    cmd = CMD_ACTIVATION + activationCode + "\r\n";
            }
            else
            {
                if (protoVer == new Version(1, 2))
                    cmd = CMD_ACTIVATIONPROLONG + activationCode + "\r\n";

                if (protoVer == new Version(1, 3))
                    cmd = CMD_ACTIVATIONPROLONG + activationCode + "\r\n";

                if (protoVer == new Version(1, 4))
                    cmd = CMD_ACTIVATIONPROLONG + activationCode + "\r\n";

                if (protoVer == new Version(1, 5))
                    cmd = CMD_ACTIVATIONPROLONG + activationCode + "\r\n";
            }

            // No matching version leaves cmd empty, and the method returns false without writing
            // anything.
            if (string.IsNullOrEmpty(cmd))
                return false;

            byte[] packet;
            try
            {
                // Any exception from this write or read, including a timeout, is caught below and
                // turns into false.
                Write(Encoding.ASCII.GetBytes(cmd));

                byte[] data;
                // Activation gets a longer ten-second limit. Whatever has arrived by then is
                // treated as the reply, even without a line end.
                ReadLine(out data, TimeSpan.FromMilliseconds(10000));

                string response = Encoding.ASCII.GetString(data);

                // Shows the raw reply in a modal box, and the method does not continue until the
                // user closes it.
                MessageBox.Show(response);

                result = response.Contains(RESP_ACTIVATION);
            }
            catch
            {
                result = false;
            }

            // After a short pause "$RS" is sent whatever the outcome. Its reply line is read for up
            // to five seconds and discarded.
            Thread.Sleep(500);
            // Unlike the exchange above, this write and read sit outside the try, so a port
            // failure here reaches the caller.
            Write(Encoding.ASCII.GetBytes("$RS\r\n"));
            ReadLine(out packet, TimeSpan.FromMilliseconds(5000));

            return result;
        }

        /// <summary>
        /// Protocols 1.0 and 1.1 have no query for this, so an empty array comes back without any
        /// traffic.
        /// </summary>
        public IEnumerable<ActivationInfo> GetActivationInfo()
        {
            var protoVer = GetProtocolVersion();

            if (protoVer == new Version(1, 0))
                return new ActivationInfo[0];

            if (protoVer == new Version(1, 1))
                return new ActivationInfo[0];

            Write(Encoding.ASCII.GetBytes(CMD_ACTIVEINFORM));

            byte[] packet;

            ReadLine(out packet, TimeSpan.FromMilliseconds(5000));

            string response = Encoding.ASCII.GetString(packet);

            var acts = new List<ActivationInfo>();

            var respMatch = Regex.Match(response, RESP_ACTIVEINFORM);
            // A reply that does not match, or has nothing after "#INFORM:", gives an empty array
            // rather than an exception.
            if (!respMatch.Success)
                return acts.ToArray();

            if (String.IsNullOrEmpty(respMatch.Groups[1].Value))
                return acts.ToArray();

            // Each entry is a two-digit index followed directly by "dd.MM.yyyy HH.mm". Groups 1 to
            // 6 are index, day, month, year, hour and minute, and seconds are always zero.
            foreach (var actEntry in respMatch.Groups[1].Value.Split(';'))
            {
                var match = Regex.Match(actEntry, "(\\d{2})(\\d{2})\\.(\\d{2})\\.(\\d{4})\\s(\\d{2})\\.(\\d{2})");
                // Entries that do not match parse empty groups and throw, and so do entries that
                // form an impossible date. They are skipped without a trace, as is the empty entry
                // left by a trailing ';'.
                try
                {
                    acts.Add(new ActivationInfo()
                    {
                        Index = int.Parse(match.Groups[1].Value),
                        Date = new DateTime(int.Parse(match.Groups[4].Value), int.Parse(match.Groups[3].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[5].Value), int.Parse(match.Groups[6].Value), 0)
                    });
                }
                catch
                {
                }
            }

            return acts.ToArray();
        }

        /// <summary>
        /// Locking needs protocol 1.3 and unlocking needs 1.2. A lower version throws
        /// InvalidOperationException before anything is written.
        /// </summary>
        public bool Block(bool block, string unblockCode)
        {
            var protoVer = GetProtocolVersion();

            if (block)
            {
                if (protoVer < new Version(1, 3))
                    throw new InvalidOperationException();

                Write(Encoding.ASCII.GetBytes(CMD_LOCK));
            }
            else
            {
                if (protoVer < new Version(1, 2))
                    throw new InvalidOperationException();

                Write(Encoding.ASCII.GetBytes(string.Format(CMD_UNLOCK, unblockCode)));
            }

            byte[] packet;
            ReadLine(out packet, TimeSpan.FromMilliseconds(5000));

            string response = Encoding.ASCII.GetString(packet);

            // Success means only that the reply text contains the expected marker. A timed-out
            // partial reply gives false.
            if (block)
                return response.Contains(RESP_LOCK);
            else
                return response.Contains(RESP_UNLOCK);
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Returns the Match itself. A silent device yields an unsuccessful match rather than an
        /// exception, unless ReadLine throws.
        /// </summary>
        public Match ProcessCommand(string command, string response)
        {
            byte[] cmdPacket = Encoding.ASCII.GetBytes(command);

            Write(cmdPacket);

            byte[] respPacket;
			
            // After five seconds ReadLine returns what has arrived, so a device that does not answer
            // cannot hold the caller.
            ReadLine(out respPacket, TimeSpan.FromMilliseconds(5000));

            return Regex.Match(Encoding.ASCII.GetString(respPacket), response);
        }

        /// <summary>
        /// Sends one byte per SerialPort.Write call while holding WriteLock. A call that exceeds
        /// WriteTimeout throws out of the loop, leaving the earlier bytes already sent.
        /// </summary>
        public void Write(byte[] buffer)
        {
            lock (WriteLock)
            {
                foreach (var val in buffer)
                {
                    var wrBuffer = new byte[1] { val };
                    PortHandle.Write(wrBuffer, 0, 1);
                }
            }
        }

        private int Read(byte[] buffer, int numBytesToRead)
        {
            lock (ReadLock)
            {
                return PortHandle.Read(buffer, 0, numBytesToRead);
            }
        }

        /// <summary>
        /// Polls repeatedly. Each pass reads exactly the bytes reported as waiting, throws
        /// IOException if fewer come back, and appends the whole chunk. The loop ends once a CR and
        /// an LF have each appeared anywhere in the data, in either order and not necessarily
        /// adjacent, so the buffer may hold bytes past the line end.
        /// </summary>
        private void ReadLine(out byte[] buffer, TimeSpan maxTimeout)
        {
            DateTime readStartTime = DateTime.Now;

            buffer = new byte[0];
            var crReceived = false;
            var lfReceived = false;

            while (!(crReceived && lfReceived))
            {
                // A zero maxTimeout disables the deadline, and the loop then waits for CR and LF
                // indefinitely.
                if (maxTimeout.TotalMilliseconds != 0)
                {
                    var timeSpan = (DateTime.Now - readStartTime);

                    // On timeout the method returns normally with whatever has been collected,
                    // possibly an empty array.
                    if (timeSpan.TotalMilliseconds > maxTimeout.TotalMilliseconds)
                        return;
                }

                var respBuffer = new byte[PortHandle.BytesToRead];

                var length = Read(respBuffer, respBuffer.Length);

                if (length != respBuffer.Length)
                    throw new IOException();

                for (int i = 0; i < length; i++)
                {
                    if (!crReceived)
                        crReceived = respBuffer[i] == (byte)'\r';

                    if (!lfReceived)
                        lfReceived = respBuffer[i] == (byte)'\n';
                }

                int index = buffer.Length;
                Array.Resize<byte>(ref buffer, (buffer.Length + respBuffer.Length));
                respBuffer.CopyTo(buffer, index);
            }
        }

        public DateTime GetSystemTime()
        {
            throw new NotSupportedException();
        }

        public bool InitCodes(string serial, string[] activationCodes, string unblockCode)
        {
            throw new NotSupportedException();
        }

        public void FinishUrmium()
        {
            throw new NotSupportedException();
        }

        public void InitUrmium()
        {
            throw new NotSupportedException();
        }

        public bool MemoryClean()
        {
            throw new NotSupportedException();
        }

        public bool SetSystemTime(DateTime time)
        {
            throw new NotSupportedException();
        }

        public void ShowBioInductorForm()
        {
            throw new NotSupportedException();
        }

        public byte WriteMeasureCommand()
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
