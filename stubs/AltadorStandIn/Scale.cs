// Stand-in for the ALTADOR weighing indicator (a device, not rebuilt here). It speaks the scale
// link of shared/PROTOCOL.md over UDP on 127.0.0.1 or over a serial port: it keeps every
// parameter, streams weight frames for a load that is set by hand, sends print requests and keeps
// the print acknowledgements it gets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AltadorStandIn
{
    public class Scale : IDisposable
    {
        private static readonly int[] baudRates = { 9600, 19200, 38400, 57600, 115200 };
        private static readonly string[] units = { "", "g ", "kg", "t ", "lb" };
        private static readonly int[] readOnly = { 0x0004, 0x0005, 0x0006, 0x0007, 0x0008, 0x0110, 0x0111, 0x0117, 0x0118, 0x0205, 0x0206, 0x020D };
        public static readonly Dictionary<int, string> Factory = new Dictionary<int, string>
        {
            { 0x0001, "1234567890" }, { 0x0002, "ALTADOR" }, { 0x0003, "01" }, { 0x0004, "ALTADOR-X" }, { 0x0005, "2.35" },
            { 0x0006, "V2" }, { 0x0007, "WiFi" }, { 0x0008, "0" }, { 0x0009, "00000000000000000000000000000000" }, { 0x000A, "0" },
            { 0x000B, "10" }, { 0x000C, "0" }, { 0x000D, "0" }, { 0x0020, "1" }, { 0x0021, "10" }, { 0x0022, "1" }, { 0x0023, "2" },
            { 0x0024, "0" }, { 0x0025, "1" }, { 0x0026, "0" }, { 0x0027, "3" }, { 0x0028, "0" }, { 0x0029, "1" },
            { 0x0101, "2" }, { 0x0102, "3" }, { 0x0103, "0" }, { 0x0104, "15" }, { 0x0105, "5" }, { 0x0106, "30" }, { 0x0108, "10" },
            { 0x0109, "0" }, { 0x010A, "0" }, { 0x0110, "" }, { 0x0111, "8388607" }, { 0x0112, "120000" }, { 0x0113, "50" },
            { 0x0114, "10000" }, { 0x0115, "0" }, { 0x0116, "17" }, { 0x0117, "0.6" }, { 0x0118, "" }, { 0x0120, "0" },
            { 0x0121, "0" }, { 0x0122, "0" }, { 0x0123, "0" }, { 0x0124, "0" }, { 0x0125, "0" }, { 0x0126, "0" },
            { 0x0201, "1048" }, { 0x0202, "2620" }, { 0x0203, "1048" }, { 0x0204, "2620" }, { 0x0205, "1258" }, { 0x0206, "23.5" },
            { 0x0207, "0" }, { 0x0208, "0" }, { 0x0209, "0" }, { 0x020A, "0" }, { 0x020B, "0" }, { 0x020C, "0" }, { 0x020D, "104.8" },
            { 0x0301, "ALTADOR" }, { 0x0302, "12345678" }, { 0x0303, "" }, { 0x0304, "1" }, { 0x0305, "8000" }, { 0x0306, "8003" },
            { 0x0307, "8002" }, { 0x0401, "" }, { 0x0402, "" }, { 0x0403, "" }, { 0x0404, "" }, { 0x0405, "" }, { 0x0406, "1" },
            { 0x0407, "8000" }, { 0x0408, "8003" }, { 0x0409, "8002" }, { 0x0501, "" }, { 0x0502, "" }, { 0x0503, "" },
            { 0x0504, "1" }, { 0x0505, "8003" }, { 0x0506, "8002" }, { 0x0601, "" }, { 0x0602, "" }, { 0x0603, "" }
        };

        private Dictionary<int, string> values = new Dictionary<int, string>(Factory);
        private readonly object sync = new object();
        private readonly Timer streamTimer;
        private UdpClient udp;
        private IPEndPoint streamTo;
        private SerialPort port;
        private double load;
        private DateTime loadSince = DateTime.Now, silentUntil;
        private bool streaming;

        public Scale()
        {
            streamTimer = new Timer(_ => { if (streaming && !Silent) { Send(WeightFrame('d')); } }, null, 200, 200);
        }

        /// <summary>Tare in display units; the tare flag and net display follow it.</summary>
        public double Tare { get; set; }
        public bool ManualTare { get; set; }
        public bool HighResolution { get; set; }
        /// <summary>Error code sent in the weight frame, 0 for none.</summary>
        public int Error { get; set; }
        public bool Adjusting { get; private set; }
        public List<string> PrintAcks { get; } = new List<string>();
        private bool Silent => DateTime.Now < silentUntil;

        public string this[int code]
        {
            get { lock (sync) { return code == 0x0110 ? AdcCounts() : values[code]; } }
        }

        /// <summary>Listens on 127.0.0.1:port; answers each datagram's sender and streams to the last one.</summary>
        public void ListenUdp(int localPort)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, localPort));
            Start(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] bytes = udp.Receive(ref from);
                streamTo = from;
                return Encoding.ASCII.GetString(bytes);
            });
        }

        public void OpenSerial(string portName)
        {
            port = new SerialPort(portName, baudRates[int.Parse(values[0x000A])]) { ReadTimeout = 200 };
            port.Open();
            var bytes = new byte[256];
            Start(() =>
            {
                try { return Encoding.ASCII.GetString(bytes, 0, port.Read(bytes, 0, bytes.Length)); }
                catch (TimeoutException) { return ""; }
            });
        }

        private void Start(Func<string> read)
        {
            new Thread(() =>
            {
                string text = "";
                try
                {
                    while (true)
                    {
                        text += read();
                        int stx, etx;
                        while ((stx = text.IndexOf('\u0002')) >= 0 && (etx = text.IndexOf('\u0003', stx)) > 0)
                        {
                            if (!Silent) { Handle(text.Substring(stx + 1, etx - stx - 1)); }
                            text = text.Substring(etx + 1);
                        }
                    }
                }
                catch (Exception)
                {
                    // The link was closed.
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Sets the load in display units; it is stable once it has held for half a second.</summary>
        public void SetLoad(double value)
        {
            lock (sync) { load = value; loadSince = DateTime.Now; }
        }

        /// <summary>The print key: one weight frame with CMD p.</summary>
        public void PressPrint()
        {
            Send(WeightFrame('p'));
        }

        private void Handle(string frame)
        {
            char cmd = frame[4];
            string code = frame.Substring(5, 4);
            string data = frame.Substring(11, Convert.ToInt32(frame.Substring(9, 2), 16));
            if (cmd == 'p')
            {
                lock (PrintAcks) { PrintAcks.Add(data); }
                return;
            }
            int number = int.TryParse(code, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int n) ? n : -1;
            if (cmd == 'R' && values.ContainsKey(number)) { Send(Frame('r', code, this[number])); }
            if (cmd == 'W') { Write(number, code, data); }
            if (cmd == 'E') { Execute(code); }
        }

        private void Write(int number, string code, string data)
        {
            // A baud rate code outside the table is refused: the port could not move to it.
            bool stored = values.ContainsKey(number) && !readOnly.Contains(number)
                && (number != 0x000A || int.TryParse(data, out int rate) && rate >= 0 && rate < baudRates.Length);
            if (stored) { lock (sync) { values[number] = data; } }
            Send(Frame('w', code, stored ? "A" : "N"));
            if (stored && number == 0x000A && port != null) { port.BaudRate = baudRates[int.Parse(data)]; }
        }

        private void Execute(string code)
        {
            Send(Frame('e', code, ""));
            switch (code.ToLowerInvariant())
            {
                case "0001": streaming = true; break;
                case "0000": streaming = false; break;
                case "1010": Adjusting = true; break;
                case "1011": Adjusting = false; break;
                case "9999": streaming = false; silentUntil = DateTime.Now.AddSeconds(2); break;
                case "eeee": lock (sync) { values = new Dictionary<int, string>(Factory); } break;
            }
        }

        /// <summary>InitZero + SlopeFactor x load in display units.</summary>
        private string AdcCounts()
        {
            double displayUnits = load * Math.Pow(10, Number(0x0102));
            return ((long)(Number(0x0112) + Number(0x0113) * displayUnits)).ToString(CultureInfo.InvariantCulture);
        }

        private double Number(int code)
        {
            return double.TryParse(values[code], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
        }

        /// <summary>Gross (10) tare (10) unit (2) status (2 hex) error (2 hex), rounded to e (e / 10 in high resolution).</summary>
        private string WeightFrame(char cmd)
        {
            lock (sync)
            {
                int decimals = (int)Number(0x0102) + (HighResolution ? 1 : 0);
                double e = Number(0x0105) / Math.Pow(10, decimals);
                double gross = e > 0 ? Math.Round(load / e) * e : load;
                int status = ((DateTime.Now - loadSince).TotalSeconds >= 0.5 ? 0x01 : 0) | (Math.Abs(gross) < e / 2 ? 0x02 : 0)
                    | (Tare != 0 ? 0x04 | 0x10 : 0) | (ManualTare ? 0x08 : 0) | (HighResolution ? 0x20 : 0);
                int unit = (int)Number(0x0101);
                string data = gross.ToString("F" + decimals, CultureInfo.InvariantCulture).PadLeft(10)
                    + Tare.ToString("F" + decimals, CultureInfo.InvariantCulture).PadLeft(10)
                    + (unit > 0 && unit < units.Length ? units[unit] : "  ") + status.ToString("X2") + Error.ToString("X2");
                return Frame(cmd, "0107", data);
            }
        }

        private string Frame(char cmd, string code, string data)
        {
            return "\u0002" + values[0x0003] + "00" + cmd + code + data.Length.ToString("X2") + data + "00" + "\u0003" + "\r\n";
        }

        private void Send(string frame)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(frame);
            try
            {
                if (port != null) { port.Write(bytes, 0, bytes.Length); }
                else if (streamTo != null) { udp.Send(bytes, bytes.Length, streamTo); }
            }
            catch (Exception)
            {
                // Nobody listens: the frame is lost, as on a cable that is unplugged.
            }
        }

        public void Dispose()
        {
            streamTimer.Dispose();
            udp?.Close();
            port?.Close();
        }
    }
}
