using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using iolib.Cryptography;

namespace iolib.DeviceImplementations
{
    /// <summary>
    /// The binary-protocol device. A frame, the same both ways, is the start byte 0x55, the
    /// version (0 in a request, the device's protocol version in a reply), the command, the result
    /// code (0 in a request, 0 for success in a reply), the data block's length as 16 bits in
    /// machine byte order, the data block and a checksum: the sum of all bytes before it, modulo
    /// 256.
    /// </summary>
    internal abstract class BasicBinaryDevice
    {
        private const byte START_BYTE = 0x55;
        private const int HEADER_LENGTH = 6;

        public DeviceDescription Description { get; protected set; }
        private SerialPort PortHandle { get; set; }

        protected Random Random { get; } = new Random();

        public int ReadTimeout { get; protected set; }
        public int WriteTimeout { get; protected set; }
        public int BaudRate { get; protected set; }
        public byte DataBits { get; protected set; }
        public StopBits StopBits { get; protected set; }
        public Parity Parity { get; protected set; }

        protected BasicBinaryDevice(DeviceDescription deviceDesc)
        {
            Description = deviceDesc;
            PortHandle = new SerialPort();
        }

        protected abstract void SetPortConfig();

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

        public void Close()
        {
            if (PortHandle.IsOpen)
                PortHandle.Close();
        }

        public DeviceStatus GetStatus()
        {
            var packet = ProcessCommand(1, null, false);

            if (packet.ResultCode != 0)
                throw new InvalidOperationException();

            return new DeviceStatus(packet.DataBlock);
        }

        public void ShowBioInductorForm()
        {
            using (var form = new BioInductorForm())
                form.ShowDialog();
        }

        protected void WriteBytes(byte[] buffer)
        {
            PortHandle.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Sends one request and reads its reply within the port's ReadTimeout. With encrypted set,
        /// a non-empty data block is AES-encrypted both ways. A reply whose checksum or command
        /// does not match throws IOException.
        /// </summary>
        protected BinaryPacket ProcessCommand(byte command, byte[] data, bool encrypted)
        {
            data = data ?? new byte[0];
            if (encrypted && data.Length > 0)
                data = Crypt(data, true);

            var request = new byte[HEADER_LENGTH + data.Length + 1];
            request[0] = START_BYTE;
            request[2] = command;
            BitConverter.GetBytes((ushort)data.Length).CopyTo(request, 4);
            data.CopyTo(request, HEADER_LENGTH);
            request[request.Length - 1] = Checksum(request);

            WriteBytes(request);

            var header = ReadBytes(HEADER_LENGTH);
            var reply = header.Concat(ReadBytes(BitConverter.ToUInt16(header, 4) + 1)).ToArray();

            if (reply[2] != command || reply[reply.Length - 1] != Checksum(reply))
                throw new IOException();

            var dataBlock = reply.Skip(HEADER_LENGTH).Take(reply.Length - HEADER_LENGTH - 1).ToArray();
            if (encrypted && dataBlock.Length > 0)
                dataBlock = Crypt(dataBlock, false);

            return new BinaryPacket()
            {
                Version = reply[1],
                ResultCode = reply[3],
                DataBlock = dataBlock.Length > 0 ? dataBlock : null
            };
        }

        /// <summary>
        /// The sum of all bytes but the last, modulo 256.
        /// </summary>
        private static byte Checksum(byte[] frame)
        {
            return (byte)frame.Take(frame.Length - 1).Sum(b => b);
        }

        private byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];

            for (int read = 0; read < count;)
                read += PortHandle.Read(buffer, read, count - read);

            return buffer;
        }

        private static byte[] Crypt(byte[] data, bool encrypt)
        {
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var transform = encrypt
                    ? aes.CreateEncryptor(CyvotroAes.AesKey, CyvotroAes.AesInitData)
                    : aes.CreateDecryptor(CyvotroAes.AesKey, CyvotroAes.AesInitData))
                    return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
