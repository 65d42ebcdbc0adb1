/*
 * Talks to a binary-protocol device built on BasicBinaryDevice: each public method sends a
 * numbered command, with an optional data block, through the inherited ProcessCommand and inspects
 * the ResultCode and DataBlock of the returned packet. SetPortConfig picks the baud rate and
 * IsMedical from the device's friendly name. Most queries throw InvalidOperationException on a
 * non-zero ResultCode, while Activate, Block, SetSystemTime, MemoryClean and InitCodes return true
 * only for zero. Dates travel as day, month, a two-byte year, hour and minute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using iolib.Cryptography;

namespace iolib.DeviceImplementations
{
    internal class v11_BinaryDevice : BasicBinaryDevice, ICyvotroDevice
    {
        public bool IsMedical { get; protected set; } = false;

        public v11_BinaryDevice(DeviceDescription deviceDesc)
            : base(deviceDesc)
        {
            IsMedical = false;
        }

        /// <summary>
        /// Both name checks lowercase both sides, so case is ignored. A name that matches neither
        /// marker leaves BaudRate as it was. If both match, the second check wins and sets
        /// 1,000,000 baud with IsMedical true.
        /// </summary>
        protected override void SetPortConfig()
        {
            IsMedical = false;

            ReadTimeout = 500;
            WriteTimeout = 500;
            DataBits = 8;
            StopBits = StopBits.Two;
            Parity = Parity.Odd;

            if (Description.FriendlyName.ToLower().Contains("Cyvotro_Lite_FREQ".ToLower()))
                BaudRate = 9600;

            if (Description.FriendlyName.ToLower().Contains("Cyvotro_Lite-Medical".ToLower()))
            {
                IsMedical = true;
                BaudRate = 1000000;
            }
        }

        #region Public API

        /// <summary>
        /// Passes the bytes straight to the inherited WriteBytes with no command framing.
        /// </summary>
        public void Write(byte[] buffer)
        {
            WriteBytes(buffer);
        }

        public IEnumerable<ActivationInfo> GetActivationInfo()
        {
            // Command 10 returns seven-byte records.
            var packet = ProcessCommand(10, null, true);

            if (packet.ResultCode != 0)
                throw new InvalidOperationException();

            // A missing data block gives null, not an empty sequence, so callers must check for
            // both.
            if (packet.DataBlock == null)
                return null;

            if (packet.DataBlock.Length % 7 != 0)
                throw new InvalidOperationException();

            var count = packet.DataBlock.Length / 7;

            var acts = new ActivationInfo[count];

            for (int i = 0; i < count; i++)
            {
                var data = new byte[7];
                Array.Copy(packet.DataBlock, 7 * i, data, 0, 7);

                // Record layout: byte 0 is the index, 1 the day, 2 the month, 3 and 4 the year
                // (read by BitConverter in host byte order), 5 the hour and 6 the minute. So {2,
                // d, m, lo, hi, 9, 30} gives index 2 at 09:30.
                acts[i] = new ActivationInfo()
                {
                    Index = data[0],

                    Date = new DateTime(BitConverter.ToInt16(data, 3),
                        data[2], data[1],
                        data[5], data[6],
                        0)
                };
            }

            return acts;
        }

        public bool Activate(string activationCode)
        {
            // The code must be exactly six characters, and null or empty throws before any
            // traffic.
            if (string.IsNullOrEmpty(activationCode) || activationCode.Length != 6)
                throw new InvalidOperationException();

            var time = DateTime.Now;

            var codeBytes = Encoding.ASCII.GetBytes(activationCode);

            var yearBytes = BitConverter.GetBytes((ushort)time.Year);

            byte[] timeBlock = new byte[]
            {
                (byte) time.Day, (byte) time.Month,
                yearBytes[0], yearBytes[1],
                (byte) time.Hour, (byte) time.Minute
            };

            // The block sent with command 8 is the six ASCII code bytes followed by six time
            // bytes, twelve bytes in all.
            byte[] packetTransmitBlock = new byte[codeBytes.Length + timeBlock.Length];
            codeBytes.CopyTo(packetTransmitBlock, 0);
            timeBlock.CopyTo(packetTransmitBlock, codeBytes.Length);

            var packet = ProcessCommand(8, packetTransmitBlock, true);

            return packet.ResultCode == 0;
        }

        public bool Block(bool block, string unblockCode)
        {
            // Only unblocking checks the code, which must be exactly twelve characters. When
            // blocking, the code is still encoded below, so null there makes GetBytes throw.
            if (!block)
            {
                if (string.IsNullOrEmpty(unblockCode) || unblockCode.Length != 12)
                    throw new InvalidOperationException();
            }

            var unblockCodeBytes = Encoding.ASCII.GetBytes(unblockCode);

            // A flag byte (1 to block, 0 to unblock) comes first, then the code bytes. A valid
            // unblock therefore sends thirteen bytes with command 9.
            var packetTransmitBlock = new byte[unblockCodeBytes.Length + 1];
            packetTransmitBlock[0] = (byte)(block ? 1 : 0);
            unblockCodeBytes.CopyTo(packetTransmitBlock, 1);

            var packet = ProcessCommand(9, packetTransmitBlock, true);

            return packet.ResultCode == 0;
        }

        /// <summary>
        /// InitUrmium and FinishUrmium share command 13 and differ only in the single data byte, 1
        /// or 0.
        /// </summary>
        public void InitUrmium()
        {
            var packet = ProcessCommand(13, new[] { (byte)1 }, true);

            if (packet.ResultCode != 0)
                throw new InvalidOperationException();
        }

        public void FinishUrmium()
        {
            var packet = ProcessCommand(13, new byte[1], true);

            if (packet.ResultCode != 0)
                throw new InvalidOperationException();
        }

        public byte WriteMeasureCommand()
        {
            // When the status says the phones are not connected, the form is shown first and
            // BioInductorException is thrown, so no command 14 is sent.
            if (!GetStatus().IsPhonesConnected)
            {
                ShowBioInductorForm();
                throw new BioInductorException();
            }

            // Random.Next excludes its upper bound, so the byte sent ranges from 0 to 254. The
            // first byte of the reply's data block is returned.
            var packet = ProcessCommand(14, new byte[] { (byte)Random.Next(0, 255) }, true);

            if (packet.ResultCode != 0)
                throw new InvalidOperationException();

            return packet.DataBlock[0];
        }

        public string GetVersion()
        {
            var packet = ProcessCommand(2, null, false);

            if (packet.ResultCode != 0)
                throw new InvalidOperationException();

            // The version is decoded as UTF-8, while the serial below is decoded as ASCII.
            return Encoding.UTF8.GetString(packet.DataBlock);
        }

        public string GetSerial()
        {
            var packet = ProcessCommand(3, null, false);

            if (packet.ResultCode != 0)
                throw new InvalidOperationException();

            return Encoding.ASCII.GetString(packet.DataBlock);
        }

        public Version GetProtocolVersion()
        {
            var packet = ProcessCommand(0, null, false);

            if (packet.ResultCode != 0)
                throw new InvalidOperationException();

            // Only the packet's Version field is used, as the major number with a minor of 0, so 3
            // gives 3.0.
            return new Version(packet.Version, 0);
        }

        public DateTime GetSystemTime()
        {
            var packet = ProcessCommand(12, null, true);

            if (packet.ResultCode != 0)
                throw new InvalidOperationException();

            // Reads the same day, month, year, hour, minute layout that SetSystemTime sends, with
            // the year taken from bytes 2 and 3.
            return new DateTime(BitConverter.ToUInt16(packet.DataBlock, 2),
                packet.DataBlock[1],
                packet.DataBlock[0],
                packet.DataBlock[4],
                packet.DataBlock[5],
                0);
        }

        public bool SetSystemTime(DateTime time)
        {
            // The year is cast to short here but to ushort in Activate. For any valid year the two
            // bytes are the same.
            var yearBytes = BitConverter.GetBytes((short)time.Year);

            byte[] packetTransmitBlock = new byte[]
            {
                (byte)time.Day, (byte)time.Month,
                yearBytes[0], yearBytes[1],
                (byte)time.Hour, (byte)time.Minute
            };

            var packet = ProcessCommand(11, packetTransmitBlock, true);

            return (packet.ResultCode == 0);
        }

        public bool MemoryClean()
        {
            var packet = ProcessCommand(5, null, true);

            return packet.ResultCode == 0;
        }

        /// <summary>
        /// The serial, each activation code and the unblock code are concatenated with no
        /// separators or lengths, in that order, and sent with command 4. A null argument makes
        /// GetBytes or the loop throw before anything is sent.
        /// </summary>
        public bool InitCodes(string serial, string[] activationCodes, string unblockCode)
        {
            using (var ms = new MemoryStream())
            {
                var serialBytes = Encoding.ASCII.GetBytes(serial);
                ms.Write(serialBytes, 0, serialBytes.Length);

                foreach (var code in activationCodes)
                {
                    var codeBytes = Encoding.ASCII.GetBytes(code);
                    ms.Write(codeBytes, 0, codeBytes.Length);
                }

                var unblockCodeBytes = Encoding.ASCII.GetBytes(unblockCode);

                ms.Write(unblockCodeBytes, 0, unblockCodeBytes.Length);

                var packet = ProcessCommand(4, ms.ToArray(), true);

                return packet.ResultCode == 0;
            }
        }

        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            // Init runs before the key is derived, because the derivation reads the CyvotroAes
            // state.
            CyvotroAes.Init(key, defaultSalt);

            CyvotroAes.AesKey = Aes.GenerateKey(
                    CyvotroAes.AesInitData,
                    CyvotroAes.AesSecretData,
                    salt,
                    CyvotroAes.AesDefaultSalt);

            // The device is sent AesInitData, not the derived key. The ResultCode of command 20 is
            // returned unchecked for the caller to interpret.
            return ProcessCommand(20, CyvotroAes.AesInitData, false).ResultCode;
        }

        #endregion
    }
}
