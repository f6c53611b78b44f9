// Stand-in for the receiver unit on its serial line; it is not the real unit. It reads the frames
// the driver sends ("#10POWR ON\r": '#', a two-digit prefix, a 4-char command, a value, CR), keeps
// power, volume, mute, source and mode, and answers every set and query in the same shape with
// its new state. What it does not know it answers with ERROR. A silent unit reads but never
// answers, as an unplugged one would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Stubs
{
    public class MC14Unit {
        private readonly StringBuilder _buffer = new StringBuilder();
        private readonly List<string> _received = new List<string>();

        public string power = "OFF";
        /// <summary>
        /// 1000 + 10 x dB: 600 is -40 dB; 200 to 1120 is -80 to +12 dB.
        /// </summary>
        public int volume = 600;
        public string mute = "OFF";
        public int source;
        public string mode = "THA";
        public bool silent;

        /// <summary>
        /// The frames read so far, without their CR.
        /// </summary>
        public List<string> received {
            get { lock (_buffer) { return new List<string>(_received); } }
        }

        /// <summary>
        /// Reads what arrives on the line and returns the answers, empty when silent.
        /// </summary>
        public string Write(string data) {
            StringBuilder answers = new StringBuilder();
            lock (_buffer) {
                _buffer.Append(data);
                string text = _buffer.ToString();
                int end;
                while ((end = text.IndexOf('\r')) >= 0) {
                    string frame = text.Substring(0, end);
                    text = text.Substring(end + 1);
                    _received.Add(frame);
                    if (!silent && frame.StartsWith("#") && frame.Length >= 7) {
                        string command = frame.Substring(3, 4);
                        answers.Append(frame.Substring(0, 3)).Append(command).Append(' ')
                            .Append(answer(command, frame.Substring(7).Trim())).Append('\r');
                    }
                }
                _buffer.Clear().Append(text);
            }
            return answers.ToString();
        }

        private string answer(string command, string value) {
            bool query = value == "?";
            int number;
            bool isNumber = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
            switch (command) {
                case "WAKE":
                    return "ON";
                case "POWR":
                    if (value == "ON" || value == "OFF") power = value;
                    else if (!query) return "ERROR";
                    return power;
                case "VOLM":
                    if (value == "UP") volume = Math.Min(1120, volume + 5);
                    else if (value == "DOWN") volume = Math.Max(200, volume - 5);
                    else if (isNumber) volume = Math.Max(200, Math.Min(1120, number));
                    else if (!query) return "ERROR";
                    return volume.ToString("000", CultureInfo.InvariantCulture);
                case "VOLQ":
                    return query ? volume.ToString("000", CultureInfo.InvariantCulture) : "ERROR";
                case "MUTE":
                    if (value == "ON" || value == "OFF") mute = value;
                    else if (value == "TOGGLE") mute = mute == "ON" ? "OFF" : "ON";
                    else if (!query) return "ERROR";
                    return mute;
                case "SRCE":
                    if (isNumber && number >= 0 && number <= 9) source = number;
                    else if (!query) return "ERROR";
                    return source.ToString(CultureInfo.InvariantCulture);
                case "MODE":
                    if (value.Length == 0) return "ERROR";
                    if (!query) mode = value;
                    return mode;
            }
            return "ERROR";
        }
    }
}
