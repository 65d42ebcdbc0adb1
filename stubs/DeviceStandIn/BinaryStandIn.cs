using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DeviceStandIn
{
    /// <summary>
    /// The binary protocol. A frame, the same both ways: start byte 0x55, version, command, result
    /// code, the data's length (16 bits, machine byte order), the data, and the sum of all bytes
    /// before it modulo 256. Result code 0 is success, 1 refusal. Commands 0 to 3 and 20 are
    /// plain; the others carry their data AES-encrypted with the key of the last exchange (20).
    /// </summary>
    public class BinaryStandIn : StandIn
    {
        public byte ProtocolVersion { get; set; } = 1;
        public string Firmware { get; set; } = "2.0.1";
        public bool IsPhonesConnected { get; set; } = true;
        public bool InSession { get; private set; }
        public byte LastCommand { get; private set; }
        public List<string> ActivationCodes { get; set; } = new List<string>();

        // The secret and salts shared with the caller; the example's by default.
        public byte[] Secret { get; set; } = Encoding.ASCII.GetBytes("example-secret");
        public byte[] Salt { get; set; } = Encoding.ASCII.GetBytes("example-salt");
        public byte[] DefaultSalt { get; set; } = Encoding.ASCII.GetBytes("example-default-salt");

        private byte[] key;
        private byte[] initData;
        private TimeSpan clockOffset;

        protected override byte[] Answer(List<byte> request)
        {
            if (request[0] != 0x55)
                return new byte[0];
            if (request.Count < 6 || request.Count < 7 + BitConverter.ToUInt16(request.ToArray(), 4))
                return null;

            var frame = request.ToArray();
            var command = LastCommand = frame[2];
            var data = frame.Skip(6).Take(frame.Length - 7).ToArray();
            var encrypted = command > 3 && command != 20;

            byte[] reply = null;
            try
            {
                if (frame[frame.Length - 1] == Sum(frame))
                    reply = Handle(command, encrypted && data.Length > 0 ? Crypt(data, false) : data);
            }
            catch (Exception)
            {
                // A request that it can't decrypt or read is refused.
            }

            if (encrypted && reply != null && reply.Length > 0)
                reply = Crypt(reply, true);

            var answer = new byte[7 + (reply ?? new byte[0]).Length];
            answer[0] = 0x55;
            answer[1] = ProtocolVersion;
            answer[2] = command;
            answer[3] = (byte)(reply == null ? 1 : 0);
            BitConverter.GetBytes((ushort)(answer.Length - 7)).CopyTo(answer, 4);
            reply?.CopyTo(answer, 6);
            answer[answer.Length - 1] = Sum(answer);
            return answer;
        }

        /// <summary>
        /// The reply data to a request's plain data, or null to refuse it.
        /// </summary>
        private byte[] Handle(byte command, byte[] data)
        {
            var none = new byte[0];
            switch (command)
            {
                case 0:
                    return none;
                case 1:
                    return new[] { (byte)((Activations.Count > 0 ? 1 : 0) | (IsBlocked ? 2 : 0)), (byte)(IsPhonesConnected ? 1 : 0) };
                case 2:
                    return Encoding.UTF8.GetBytes(Firmware);
                case 3:
                    return Encoding.ASCII.GetBytes(Serial);
                case 20:
                    initData = data;
                    using (var sha = SHA256.Create())
                        key = sha.ComputeHash(data.Concat(Secret).Concat(Salt).Concat(DefaultSalt).ToArray());
                    return none;
                case 4:
                    // The serial (as long as this one's), 6-character activation codes, the 12-character unblock code.
                    var text = Encoding.ASCII.GetString(data);
                    var codes = text.Substring(Serial.Length, text.Length - Serial.Length - 12);
                    if (codes.Length % 6 != 0)
                        return null;
                    Serial = text.Substring(0, Serial.Length);
                    UnblockCode = text.Substring(text.Length - 12);
                    ActivationCodes = Enumerable.Range(0, codes.Length / 6).Select(i => codes.Substring(6 * i, 6)).ToList();
                    return none;
                case 5:
                    Activations.Clear();
                    return none;
                case 8:
                    // The code, then day, month, year (16 bits), hour and minute; each code is taken once.
                    if (!ActivationCodes.Remove(Encoding.ASCII.GetString(data, 0, 6)))
                        return null;
                    Activations[Activations.Count + 1] = new DateTime(BitConverter.ToUInt16(data, 8), data[7], data[6], data[10], data[11], 0);
                    return none;
                case 9:
                    // 1 locks; 0 unlocks with the unblock code.
                    if (data[0] != 1 && Encoding.ASCII.GetString(data, 1, data.Length - 1) != UnblockCode)
                        return null;
                    IsBlocked = data[0] == 1;
                    return none;
                case 10:
                    return Activations.SelectMany(a => new[] { (byte)a.Key }.Concat(Clock(a.Value))).ToArray();
                case 11:
                    clockOffset = new DateTime(BitConverter.ToUInt16(data, 2), data[1], data[0], data[4], data[5], 0) - DateTime.Now;
                    return none;
                case 12:
                    return Clock(DateTime.Now + clockOffset);
                case 13:
                    // 1 starts a session, 0 finishes it.
                    if (data[0] > 1)
                        return null;
                    InSession = data[0] == 1;
                    return none;
                case 14:
                    // A measurement, only inside a session: the request's byte, inverted.
                    return InSession ? new[] { (byte)~data[0] } : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Day, month, year (16 bits), hour and minute.
        /// </summary>
        private static byte[] Clock(DateTime time)
        {
            return new[] { (byte)time.Day, (byte)time.Month }.Concat(BitConverter.GetBytes((ushort)time.Year)).Concat(new[] { (byte)time.Hour, (byte)time.Minute }).ToArray();
        }

        private static byte Sum(byte[] frame)
        {
            return (byte)frame.Take(frame.Length - 1).Sum(b => b);
        }

        private byte[] Crypt(byte[] data, bool encrypt)
        {
            using (var aes = Aes.Create())
            using (var transform = encrypt ? aes.CreateEncryptor(key, initData) : aes.CreateDecryptor(key, initData))
                return transform.TransformFinalBlock(data, 0, data.Length);
        }
    }
}
