using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
    /// <summary>
    /// The text protocol: a command line in, one reply line out, each ending in CR LF.
    /// </summary>
    public class TextStandIn : StandIn
    {
        public Version Protocol { get; set; } = new Version(1, 4);
        public string Firmware { get; set; } = "FREQ_1.4_2.0.1";

        protected override byte[] Answer(List<byte> request)
        {
            if (request[request.Count - 1] != '\n')
                return null;

            var line = Encoding.ASCII.GetString(request.ToArray()).TrimEnd('\r', '\n');
            return Encoding.ASCII.GetBytes(Reply(line) + "\r\n");
        }

        private string Reply(string line)
        {
            if (line == "$SRN")
                return "#SRN:" + Serial;
            // A 1.0 device knows no protocol query.
            if (line == "$PROTO" && Protocol > new Version(1, 0))
                return "#PROTO:" + Protocol;
            if (line == "$VERSION:")
                return Firmware;
            if (line == "$STATUS:")
                return string.Format("#STATUS:{0};{1}", Activations.Count > 0 ? 1 : 0, IsBlocked ? 1 : 0);
            if (line == "$ACTIVINFORM:")
                return "#INFORM:" + string.Join(";", Activations.Select(a => a.Key.ToString("00") + a.Value.ToString("dd.MM.yyyy HH.mm")));
            if (line == "$LOCK:")
            {
                IsBlocked = true;
                return "#LOCKED";
            }
            if (line == "$UNLOCK:" + UnblockCode)
            {
                IsBlocked = false;
                return "#UNLOCKED";
            }
            return "#ERROR:";
        }
    }
}
