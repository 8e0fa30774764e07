/*
 * Talks to one scale by exchanging ASCII frames wrapped in STX and ETX, over a serial port or over
 * UDP. A background receiver thread per link cuts the incoming text into frames. Weight frames
 * ('d' and 'p') go through OnWeight in arrival order on pool threads, and every other frame is
 * queued in answers. There Ask, holding the exchange lock, waits for the answer that matches the
 * command and code it sent. Parameter values are kept as text in values, keyed by the numbers in
 * codes, and reached through properties named after those keys. The order of use is: construct,
 * Init_SerialPort or Init_Udp_Comms, then GetScaleDef and Init_Scale, and Dispose to close; the
 * static Explore methods return scales already disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace PC_ALTADOR
{
    /// <summary>
    /// Connector of one ALTADOR scale over a serial port or UDP. Every parameter property reads the
    /// value last read from the scale; setting one while a link is set up writes it to the scale,
    /// and a refused or unanswered write keeps the old value. The events come on threads of its own.
    /// </summary>
    public class ALTADOR : INotifyPropertyChanged, IDisposable
    {
        #region Variables
        /// <summary>
        /// Indexed by BaudRateCode, so code 2 switches the port to 38400 once the scale accepts it;
        /// ExploreSerial also tries the rates in this order.
        /// </summary>
        private static readonly int[] baudRates = { 9600, 19200, 38400, 57600, 115200 };
        /// <summary>
        /// Indexed by W_UnitCode clamped to 0..4, so code 2 gives "kg" and any code above 4 gives
        /// "lb"; one-letter units are padded to two characters.
        /// </summary>
        private static readonly string[] units = { "", "g ", "kg", "t ", "lb" };
        /// <summary>
        /// Indexed by RangeModeCode clamped to 0..2.
        /// </summary>
        private static readonly string[] rangeModes = { "Single range", "2 ranges", "2 intervals" };
        // Each parameter property and its number, in the order GetScaleDef reads them.
        private static readonly Dictionary<string, int> codes = new Dictionary<string, int>
        {
            { "SerialNumber", 0x0001 }, { "Name", 0x0002 }, { "Id", 0x0003 }, { "Type", 0x0004 }, { "FirmwareVersion", 0x0005 },
            { "FirmwareVersionInternal", 0x0006 }, { "WiFiBoardType", 0x0007 }, { "SealSwitchState", 0x0008 }, { "Hash", 0x0009 },
            { "BaudRateCode", 0x000A }, { "Rate", 0x000B }, { "Sw_SPS", 0x000C }, { "EstRange", 0x000D },
            { "Sw_InitZero", 0x0020 }, { "IZSR", 0x0021 }, { "Sw_ZeroTracking", 0x0022 }, { "ZeroTracking", 0x0023 },
            { "Sw_AutoTare", 0x0024 }, { "Sw_TareStab", 0x0025 }, { "Sw_TareMode", 0x0026 }, { "Filter", 0x0027 },
            { "Sw_Animal", 0x0028 }, { "Sw_Motion", 0x0029 },
            { "W_UnitCode", 0x0101 }, { "DecimalPlaces", 0x0102 }, { "RangeModeCode", 0x0103 }, { "CurMax", 0x0104 },
            { "CurEsc", 0x0105 }, { "Max2", 0x0106 }, { "E2", 0x0108 }, { "Sw_Negative", 0x0109 }, { "Sw_SPAN", 0x010A },
            { "AdcCts", 0x0110 }, { "MaxCounts", 0x0111 }, { "InitZero", 0x0112 }, { "SlopeFactor", 0x0113 },
            { "Cal_Weight", 0x0114 }, { "Geo_Adjust", 0x0115 }, { "Geo_Local", 0x0116 }, { "VEsc", 0x0117 }, { "VInput", 0x0118 },
            { "Sw_Lin", 0x0120 }, { "Lin00", 0x0121 }, { "Lin01", 0x0122 }, { "Lin10", 0x0123 }, { "Lin11", 0x0124 },
            { "Lin20", 0x0125 }, { "Lin21", 0x0126 },
            { "VinMin", 0x0201 }, { "VinMax", 0x0202 }, { "VoutMin", 0x0203 }, { "VoutMax", 0x0204 }, { "Vin", 0x0205 },
            { "Temp", 0x0206 }, { "Sw_TempComp", 0x0207 }, { "TempCorrec", 0x0208 }, { "PoliA", 0x0209 }, { "PoliB", 0x020A },
            { "PoliC", 0x020B }, { "Sw_BullMode", 0x020C }, { "KVIN", 0x020D },
            { "APSSID", 0x0301 }, { "APPSW", 0x0302 }, { "APIP", 0x0303 }, { "Sw_W_AP", 0x0304 }, { "TCP", 0x0305 },
            { "UDPR", 0x0306 }, { "UDPL", 0x0307 },
            { "STASSID", 0x0401 }, { "STAPSW", 0x0402 }, { "STAIP", 0x0403 }, { "STAMask", 0x0404 }, { "STAGateway", 0x0405 },
            { "Sw_STADHCP", 0x0406 }, { "TCPS", 0x0407 }, { "UDPRS", 0x0408 }, { "UDPLS", 0x0409 },
            { "IP", 0x0501 }, { "Mask", 0x0502 }, { "Gateway", 0x0503 }, { "Sw_DHCP", 0x0504 }, { "NetUDPRS", 0x0505 },
            { "NetUDPLS", 0x0506 }, { "APN", 0x0601 }, { "SRV", 0x0602 }, { "URL", 0x0603 }
        };

        /// <summary>
        /// Values as last read or written, keyed by parameter number rather than name. It is locked
        /// on itself because caller, timer and pool threads all store and read it.
        /// </summary>
        private readonly Dictionary<int, string> values = new Dictionary<int, string>();
        /// <summary>
        /// Filled by the receiver thread through Handle and taken by Ask and ExploreUdp.
        /// </summary>
        private readonly BlockingCollection<Answer> answers = new BlockingCollection<Answer>();
        // One request and its answer at a time.
        private readonly object exchange = new object();
        /// <summary>
        /// Fires every 2 s (AutoReset stays true) to check whether a weight frame came in the last
        /// 2 s.
        /// </summary>
        private readonly Timer watchdog = new Timer(2000);
        /// <summary>
        /// One-shot, so a slow round of reads never overlaps the next; Poller_Elapsed starts it
        /// again while the watchdog runs.
        /// </summary>
        private readonly Timer poller = new Timer(200) { AutoReset = false };
        private UdpClient udpClient;
        // Weight frames are taken in order off the receive thread, so a handler that waits for the
        // window never holds up the answers that the window may be waiting for.
        private Task weightFrames = Task.CompletedTask;
        private DateTime lastFrame;
        /// <summary>
        /// When the current run of stable frames began; null while the weight is unstable.
        /// </summary>
        private DateTime? stableSince;
        /// <summary>
        /// silent marks that the watchdog saw the stream stop, so the next weight frame rereads all
        /// parameters; stableRaised limits NewStableWeight to once per stable run.
        /// </summary>
        private bool silent, stableRaised;
        // Counts the links closed, so a receive thread ends with its own link.
        private volatile int closed;
        private string w_Unit = "", rangeMode = "";
        /// <summary>
        /// Set true when Print is raised; while it stays true, further print frames raise nothing.
        /// </summary>
        public bool printing;

        /// <summary>
        /// One non-weight frame as received. Cmd keeps the case it arrived in, Code is its four hex
        /// digits, and From is the UDP source, null on a serial link.
        /// </summary>
        private struct Answer
        {
            public char Cmd;
            public string Code, Data;
            public IPAddress From;
        }
        #endregion

        #region Links
        /// <summary>A scale with no link, as the window starts.</summary>
        public ALTADOR()
        {
            // Neither timer runs until Init_Scale starts them.
            watchdog.Elapsed += Watchdog_Elapsed;
            poller.Elapsed += Poller_Elapsed;
        }

        public ALTADOR(string portName, int baudRate) : this()
        {
            // The 200 ms read timeout wakes the receiver loop regularly so it can see that Dispose
            // closed the link; the port opens only in Init_SerialPort.
            ComPort = new SerialPort(portName, baudRate) { ReadTimeout = 200 };
        }

        public ALTADOR(string ip, int remotePort, int localPort) : this()
        {
            Udp = true;
            // IPAddress.Parse throws FormatException for text that is not an address; no socket is
            // bound until Init_Udp_Comms.
            UdpSendEndpoint = new IPEndPoint(IPAddress.Parse(ip), remotePort);
            UdpRecPort = localPort;
        }

        public SerialPort ComPort { get; private set; }
        public bool Udp { get; private set; }
        public IPEndPoint UdpSendEndpoint { get; private set; }
        public int UdpRecPort { get; private set; }

        /// <summary>
        /// On UDP a link exists from Init_Udp_Comms until Dispose nulls udpClient; on serial it is
        /// the port's open state. Set uses it to decide whether to write to the scale.
        /// </summary>
        private bool Linked => Udp ? udpClient != null : ComPort?.IsOpen == true;

        public void Init_SerialPort()
        {
            // Opening a missing or busy port throws to the caller, which ExploreSerial catches.
            if (!ComPort.IsOpen) { ComPort.Open(); }
            SerialPort port = ComPort;
            var bytes = new byte[256];
            // The port and buffer are captured so this receiver keeps reading this port; once the
            // port is closed the delegate returns null, which ends the thread.
            StartReceiver(() => port.IsOpen ? Encoding.ASCII.GetString(bytes, 0, port.Read(bytes, 0, bytes.Length)) : null, null);
        }

        public void Init_Udp_Comms()
        {
            // Binding UdpRecPort throws SocketException if the port is taken; broadcast is enabled
            // so ExploreUdp can probe a broadcast address.
            UdpClient client = udpClient = new UdpClient(UdpRecPort) { EnableBroadcast = true };
            var from = new IPEndPoint(IPAddress.Any, 0);
            // Receive fills from with the datagram's source, and the sender delegate reads it
            // after that receive, so frames carry the address of the latest datagram.
            StartReceiver(() => Encoding.ASCII.GetString(client.Receive(ref from)), () => from.Address);
        }

        /// <summary>Reads the link until it closes and hands on each frame between STX and ETX.</summary>
        private void StartReceiver(Func<string> read, Func<IPAddress> sender)
        {
            // The link number at start; Dispose raises closed, and the loop stops at its next
            // pass, after a read returns, times out or throws.
            int link = closed;
            new Thread(() =>
            {
                // Text received and not yet framed, so a frame split across reads is joined here.
                string text = "";
                while (link == closed)
                {
                    // A null read means the serial port is closed. It is turned into an exception
                    // so the general catch ends the thread, as a closed UDP socket does.
                    try { text += read() ?? throw new ObjectDisposedException("link"); }
                    catch (TimeoutException) { continue; }
                    // Windows reports a datagram that found no listener (a scale restarting) on the next receive.
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                    catch (Exception) { return; }
                    int stx, etx;
                    // Takes each complete frame in turn: with text "x<STX>A<ETX><STX>B" the first
                    // pass hands on "A" and leaves "<STX>B" to wait for its ETX.
                    while ((stx = text.IndexOf('\u0002')) >= 0 && (etx = text.IndexOf('\u0003', stx)) > 0)
                    {
                        Handle(text.Substring(stx + 1, etx - stx - 1), sender?.Invoke());
                        text = text.Substring(etx + 1);
                    }
                    // With no STX left, all the text is noise and is dropped; a started frame
                    // without its ETX is kept for the next read.
                    if (stx < 0) { text = ""; }
                }
            }) { IsBackground = true, Name = "ALTADOR receiver" }.Start();
        }

        /// <summary>Closes the link and stops the timers; an Init_ call opens the link again.</summary>
        public void Dispose()
        {
            // Stopping the watchdog also ends the poller's cycle, since Poller_Elapsed restarts
            // the poller only while the watchdog is enabled.
            watchdog.Stop();
            poller.Stop();
            // Ends the running receiver thread; an Init_ call afterwards starts a new one that
            // takes the new count.
            closed++;
            ComPort?.Close();
            udpClient?.Close();
            udpClient = null;
            // ConnectState returns to true as for a new scale, with no PropertyChanged raised for
            // it.
            ConnectState = true;
        }
        #endregion

        #region Frames
        private static string Frame(char cmd, string code, string data)
        {
            // Frame('W', "0002", "ABC") gives STX "00FFW000203ABC00" ETX CR LF: LEN is DATA's
            // length as two hex digits.
            return "\u0002" + "00" + "FF" + cmd + code + data.Length.ToString("X2") + data + "00" + "\u0003" + "\r\n";
        }

        private bool Send(string frame)
        {
            // Any failure, such as a closed port or a UDP send with no client, gives false instead
            // of an exception; Ask treats it as no answer.
            try
            {
                byte[] bytes = Encoding.ASCII.GetBytes(frame);
                if (Udp) { udpClient.Send(bytes, bytes.Length, UdpSendEndpoint); }
                else { ComPort.Write(bytes, 0, bytes.Length); }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Sends a frame and returns the DATA of its answer, or null after timeout ms.</summary>
        private string Ask(string frame, int timeout)
        {
            lock (exchange)
            {
                // Drops answers left from earlier requests so a late one cannot be taken for this
                // request.
                while (answers.TryTake(out _)) { }
                if (!Send(frame)) { return null; }
                // Index 5 is CMD and 6..9 CODE because frame[0] is STX. The answer carries the
                // request's command in lower case, so a 'W' write is answered by 'w'.
                char cmd = char.ToLowerInvariant(frame[5]);
                string code = frame.Substring(6, 4);
                DateTime end = DateTime.Now.AddMilliseconds(timeout);
                // Waits only for what is left of the deadline and skips answers for other commands
                // or codes. The clamp keeps TryTake from getting a negative timeout after the
                // deadline, which it would reject or, at -1, take as infinite.
                while (answers.TryTake(out Answer a, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                {
                    // Codes are compared without case, so an answer with "000a" matches a request
                    // for "000A".
                    if (a.Cmd == cmd && string.Equals(a.Code, code, StringComparison.OrdinalIgnoreCase)) { return a.Data; }
                }
                return null;
            }
        }

        /// <summary>SRC(2) DST(2) CMD(1) CODE(4) LEN(2) DATA(LEN) "00": weight frames are taken here, answers are queued.</summary>
        private void Handle(string frame, IPAddress from)
        {
            try
            {
                // Inside the frame CMD is at 4, CODE at 5..8 and LEN at 9..10; with LEN "0A", DATA
                // is the ten characters from index 11. A short frame throws and is dropped below.
                string data = frame.Substring(11, Convert.ToInt32(frame.Substring(9, 2), 16));
                // Chaining each weight frame onto the previous task keeps them in arrival order.
                // ContinueWith runs whatever the previous task's outcome, so a frame that fails to
                // parse does not stop later ones.
                if (frame[4] == 'd' || frame[4] == 'p') { weightFrames = weightFrames.ContinueWith(_ => OnWeight(data, frame[4] == 'p')); }
                else { answers.Add(new Answer { Cmd = frame[4], Code = frame.Substring(5, 4), Data = data, From = from }); }
            }
            catch (Exception)
            {
                // A frame cut short or garbled is dropped.
            }
        }

        public string Get_Param(int n, int tries)
        {
            // Up to tries requests of 200 ms each, so 3 tries wait at most about 600 ms; "-" is
            // returned when none is answered.
            for (int i = 0; i < tries; i++)
            {
                string value = Ask(Frame('R', n.ToString("X4"), ""), 200);
                if (value != null) { return value; }
            }
            return "-";
        }

        /// <summary>Sends a ready frame and waits up to 1 s for its answer.</summary>
        public void SendCommand(string frame)
        {
            // The answer is discarded; the exchange lock is held meanwhile, so other requests wait
            // for this one.
            Ask(frame, 1000);
        }

        public void PrintAck(string frame)
        {
            // Sent without the exchange lock and without waiting, so it can go out while an Ask is
            // waiting.
            Send(frame);
        }
        #endregion

        #region Scale
        /// <summary>Reads every parameter, raising ConnectProgress after each; stops when the first gets no answer.</summary>
        public void GetScaleDef()
        {
            // Goes through codes in written order. A parameter that fails to answer keeps its old
            // value and progress is still raised; only a silent SerialNumber ends the read.
            foreach (string name in codes.Keys)
            {
                if (!Read(name) && name == "SerialNumber") { return; }
                ConnectProgress?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Starts the weight stream and the watchdog that restarts it after 2 s of silence.</summary>
        public void Init_Scale()
        {
            // Resetting lastFrame first gives the stream 2 s to begin before the watchdog acts.
            lastFrame = DateTime.Now;
            // Waits up to 1 s for the start command's answer; the timers start whether or not one
            // came.
            SendCommand(Frame('E', "0001", ""));
            watchdog.Start();
            poller.Start();
        }

        private bool Read(string name)
        {
            // A "-" result means no answer, and the stored value stays as it was.
            string value = Get_Param(codes[name], 3);
            if (value == "-") { return false; }
            Store(name, value);
            return true;
        }

        private void Watchdog_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Returns unless 2 s have passed without a weight frame; silent then makes the first
            // frame after the stream returns reread all parameters.
            if ((DateTime.Now - lastFrame).TotalMilliseconds < 2000) { return; }
            ConnectState = true;
            silent = true;
            // Plain Send, not Ask, so the timer thread does not wait on the exchange lock while
            // another request runs.
            Send(Frame('E', "0001", ""));
        }

        private void Poller_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Each Read can wait about 600 ms when the scale is silent, and the next poll starts
            // 200 ms after this one ends.
            if (GetAdcCts) { Read("AdcCts"); Read("VInput"); }
            if (GetVinCts) { Read("Vin"); }
            if (GetXTemp) { Read("Temp"); }
            if (watchdog.Enabled) { poller.Start(); }
        }

        /// <summary>Gross (10) tare (10) unit (2) status (2 hex) error (2 hex).</summary>
        private void OnWeight(string data, bool print)
        {
            lastFrame = DateTime.Now;
            // Every weight frame marks the stream as running.
            ConnectState = false;
            string gross = data.Substring(0, 10).Trim();
            // Status and error are two hex digits each: status "11" is 0x11, which sets the
            // stability and net display flags.
            int status = Convert.ToInt32(data.Substring(22, 2), 16);
            error_status = Convert.ToInt32(data.Substring(24, 2), 16);
            // double.Parse throws on a malformed weight; the exception stays in this frame's task,
            // and values set before it keep their new values.
            W_Brut = double.Parse(gross, CultureInfo.InvariantCulture);
            W_Tare = double.Parse(data.Substring(10, 10), CultureInfo.InvariantCulture);
            W_Net = W_Brut - W_Tare;
            W_Flag_Stability = (status & 0x01) != 0;
            W_Flag_Zero = (status & 0x02) != 0;
            W_Flag_Tare = (status & 0x04) != 0;
            W_Flag_ManualTare = (status & 0x08) != 0;
            W_Flag_NetoDisp = (status & 0x10) != 0;
            W_Flag_HighRes = (status & 0x20) != 0;
            // Shows net with the gross text's precision: gross "12.345" gives 3 decimals, and with
            // tare 2 the display is "10.345" and then the unit.
            int decimals = gross.Contains(".") ? gross.Length - gross.IndexOf('.') - 1 : 0;
            // A nonzero error shows its two hex digits instead of a weight.
            W_Display = error_status != 0 ? "Error " + data.Substring(24, 2)
                : (W_Flag_NetoDisp ? W_Net.ToString("F" + decimals, CultureInfo.InvariantCulture) : gross) + " " + data.Substring(20, 2);
            // Raised on the pool thread that runs this frame.
            Notify("W_Brut", "W_Tare", "W_Net", "W_Display", "error_status", "W_Flag_Stability", "W_Flag_Zero", "W_Flag_Tare",
                "W_Flag_ManualTare", "W_Flag_NetoDisp", "W_Flag_HighRes");

            if (silent)
            {
                silent = false;
                // Rereads on another pool thread so later weight frames are not held up while
                // GetScaleDef waits for answers.
                ThreadPool.QueueUserWorkItem(_ => { GetScaleDef(); Recallscaledef?.Invoke(this, EventArgs.Empty); });
            }
            if (print)
            {
                // Print frames raise Print only while printing is false, and never count toward
                // weight change or stability.
                if (!printing) { printing = true; Print?.Invoke(this, EventArgs.Empty); }
                return;
            }
            WeightChanged?.Invoke(this, EventArgs.Empty);
            if (!W_Flag_Stability)
            {
                stableSince = null;
                stableRaised = false;
                return;
            }
            // With StabilityTime 1 and stable frames at 0, 0.5 and 1.0 s, NewStableWeight is
            // raised at the third; any unstable frame starts the count again.
            stableSince = stableSince ?? DateTime.Now;
            if (!stableRaised && (DateTime.Now - stableSince.Value).TotalSeconds >= StabilityTime)
            {
                stableRaised = true;
                NewStableWeight?.Invoke(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Parameters
        /// <summary>
        /// The caller's name must be a key of codes or the lookup throws; a value never read gives
        /// "".
        /// </summary>
        private string Text([CallerMemberName] string name = null)
        {
            lock (values) { return values.TryGetValue(codes[name], out string value) ? value : ""; }
        }

        private T Number<T>([CallerMemberName] string name = null)
        {
            // "" or non-numeric text gives 0. Ints are rounded to the nearest even number, so
            // "12.5" gives 12 and "12.7" gives 13.
            return double.TryParse(Text(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? (T)Convert.ChangeType(value, typeof(T)) : default(T);
        }

        private void Set(object value, [CallerMemberName] string name = null)
        {
            // Invariant text, so 0.5 is written as "0.5" whatever the system culture.
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (Linked)
            {
                string answer = null;
                // Up to three writes of 200 ms each, stopping at the first answer.
                for (int i = 0; i < 3 && answer == null; i++) { answer = Ask(Frame('W', codes[name].ToString("X4"), text), 200); }
                // Any answer but "A" leaves the stored value unchanged; the notification lets a
                // bound view read back the old value.
                if (answer != "A") { Notify(name); return; }
                // Once the scale accepts a new rate the port switches to it, so the next exchange
                // uses the rate the scale now expects; a code outside 0..4 throws here.
                if (name == "BaudRateCode" && !Udp) { ComPort.BaudRate = baudRates[(int)value]; }
            }
            // Without a link the value is only stored locally.
            Store(name, text);
            if (name == "Name") { NameChanged?.Invoke(this, EventArgs.Empty); }
        }

        private void Store(string name, string value)
        {
            lock (values) { values[codes[name]] = value; }
            // The clamp keeps any code inside the table: unit code 7 gives "lb" and -1 gives "".
            if (name == "W_UnitCode") { W_Unit = units[Math.Max(0, Math.Min(W_UnitCode, 4))]; }
            if (name == "RangeModeCode") { RangeMode = rangeModes[Math.Max(0, Math.Min(RangeModeCode, 2))]; }
            // The derived properties are notified on every store because they are computed from
            // stored parameters.
            Notify(name, "DefinitionString", "CtsEsc", "VinVolt");
        }

        /// <summary>
        /// Each property's name is its key in codes, so a new parameter needs both, spelled the
        /// same.
        /// </summary>
        public long SerialNumber { get => Number<long>(); set => Set(value); }
        public string Name { get => Text(); set => Set(value); }
        /// <summary>
        /// Kept as hex text: setting 26 writes "1A", and text that is not hex reads as 0.
        /// </summary>
        public int Id { get => int.TryParse(Text(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int id) ? id : 0; set => Set(value.ToString("X2")); }
        public string Type => Text();
        public string FirmwareVersion => Text();
        public string FirmwareVersionInternal => Text();
        public string WiFiBoardType => Text();
        public string SealSwitchState => Text();
        public string Hash { get => Text(); set => Set(value); }
        public int BaudRateCode { get => Number<int>(); set => Set(value); }
        public string Rate { get => Text(); set => Set(value); }
        public string Sw_SPS { get => Text(); set => Set(value); }
        public string EstRange { get => Text(); set => Set(value); }
        public string Sw_InitZero { get => Text(); set => Set(value); }
        public string IZSR { get => Text(); set => Set(value); }
        public string Sw_ZeroTracking { get => Text(); set => Set(value); }
        public string ZeroTracking { get => Text(); set => Set(value); }
        public string Sw_AutoTare { get => Text(); set => Set(value); }
        public string Sw_TareStab { get => Text(); set => Set(value); }
        public string Sw_TareMode { get => Text(); set => Set(value); }
        public string Filter { get => Text(); set => Set(value); }
        public string Sw_Animal { get => Text(); set => Set(value); }
        public string Sw_Motion { get => Text(); set => Set(value); }
        public int W_UnitCode { get => Number<int>(); set => Set(value); }
        public int DecimalPlaces { get => Number<int>(); set => Set(value); }
        public int RangeModeCode { get => Number<int>(); set => Set(value); }
        public int CurMax { get => Number<int>(); set => Set(value); }
        public int CurEsc { get => Number<int>(); set => Set(value); }
        public int Max2 { get => Number<int>(); set => Set(value); }
        public int E2 { get => Number<int>(); set => Set(value); }
        public string Sw_Negative { get => Text(); set => Set(value); }
        public string Sw_SPAN { get => Text(); set => Set(value); }
        /// <summary>
        /// Live values, refreshed by Poller_Elapsed when the Get flags are set.
        /// </summary>
        public long AdcCts => Number<long>();
        public long MaxCounts => Number<long>();
        public long InitZero { get => Number<long>(); set => Set(value); }
        public double SlopeFactor { get => Number<double>(); set => Set(value); }
        public long Cal_Weight { get => Number<long>(); set => Set(value); }
        public string Geo_Adjust { get => Text(); set => Set(value); }
        public string Geo_Local { get => Text(); set => Set(value); }
        public string VEsc => Text();
        public string VInput => Text();
        public string Sw_Lin { get => Text(); set => Set(value); }
        public double Lin00 { get => Number<double>(); set => Set(value); }
        public double Lin01 { get => Number<double>(); set => Set(value); }
        public double Lin10 { get => Number<double>(); set => Set(value); }
        public double Lin11 { get => Number<double>(); set => Set(value); }
        public double Lin20 { get => Number<double>(); set => Set(value); }
        public double Lin21 { get => Number<double>(); set => Set(value); }
        public string VinMin { get => Text(); set => Set(value); }
        public string VinMax { get => Text(); set => Set(value); }
        public string VoutMin { get => Text(); set => Set(value); }
        public string VoutMax { get => Text(); set => Set(value); }
        public string Vin => Text();
        public string Temp => Text();
        public string Sw_TempComp { get => Text(); set => Set(value); }
        public string TempCorrec { get => Text(); set => Set(value); }
        public string PoliA { get => Text(); set => Set(value); }
        public string PoliB { get => Text(); set => Set(value); }
        public string PoliC { get => Text(); set => Set(value); }
        public string Sw_BullMode { get => Text(); set => Set(value); }
        public double KVIN => Number<double>();
        public string APSSID { get => Text(); set => Set(value); }
        public string APPSW { get => Text(); set => Set(value); }
        public string APIP { get => Text(); set => Set(value); }
        public string Sw_W_AP { get => Text(); set => Set(value); }
        public string TCP { get => Text(); set => Set(value); }
        public string UDPR { get => Text(); set => Set(value); }
        public string UDPL { get => Text(); set => Set(value); }
        public string STASSID { get => Text(); set => Set(value); }
        public string STAPSW { get => Text(); set => Set(value); }
        public string STAIP { get => Text(); set => Set(value); }
        public string STAMask { get => Text(); set => Set(value); }
        public string STAGateway { get => Text(); set => Set(value); }
        public string Sw_STADHCP { get => Text(); set => Set(value); }
        public string TCPS { get => Text(); set => Set(value); }
        public string UDPRS { get => Text(); set => Set(value); }
        public string UDPLS { get => Text(); set => Set(value); }
        public string IP { get => Text(); set => Set(value); }
        public string Mask { get => Text(); set => Set(value); }
        public string Gateway { get => Text(); set => Set(value); }
        public string Sw_DHCP { get => Text(); set => Set(value); }
        public string NetUDPRS { get => Text(); set => Set(value); }
        public string NetUDPLS { get => Text(); set => Set(value); }
        public string APN { get => Text(); set => Set(value); }
        public string SRV { get => Text(); set => Set(value); }
        public string URL { get => Text(); set => Set(value); }
        #endregion

        #region Derived and weight values
        /// <summary>
        /// Also notifies DefinitionString, which includes the unit.
        /// </summary>
        public string W_Unit { get => w_Unit; set { w_Unit = value; Notify("W_Unit", "DefinitionString"); } }
        public string RangeMode { get => rangeMode; set { rangeMode = value; Notify("RangeMode"); } }

        public string DefinitionString
        {
            get
            {
                // CurEsc 5 with 2 decimals gives e = 0.05. With CurMax 150 and unit "kg" the text
                // is "Max 150kg Min 1kg e=0.05kg", Min being 20 e.
                double e = CurEsc / Math.Pow(10, DecimalPlaces);
                return string.Format(CultureInfo.InvariantCulture, "Max {0}{1} Min {2}{1} e={3}{1}", CurMax, W_Unit, 20 * e, e);
            }
        }

        /// <summary>
        /// Truncated toward zero: SlopeFactor 12.8 and CurEsc 5 give 64.
        /// </summary>
        public int CtsEsc => (int)(SlopeFactor * CurEsc);

        /// <summary>
        /// Vin "2400" with KVIN 200 gives "12.0 Vcc"; an unreadable Vin or a KVIN of 0 gives "".
        /// </summary>
        public string VinVolt => double.TryParse(Vin, NumberStyles.Float, CultureInfo.InvariantCulture, out double vin) && KVIN != 0
            ? (vin / KVIN).ToString("0.0", CultureInfo.InvariantCulture) + " Vcc" : "";

        /// <summary>
        /// Seconds the weight must stay stable before NewStableWeight is raised.
        /// </summary>
        public double StabilityTime { get; set; }
        /// <summary>True while no weight stream runs: a new scale, a link being set up, or no frame for 2 s.</summary>
        public bool ConnectState { get; private set; } = true;
        /// <summary>
        /// Choose which live values Poller_Elapsed reads on each cycle.
        /// </summary>
        public bool GetAdcCts { get; set; }
        public bool GetVinCts { get; set; }
        public bool GetXTemp { get; set; }
        public double W_Brut { get; private set; }
        public double W_Tare { get; private set; }
        public double W_Net { get; private set; }
        public string W_Display { get; private set; } = "";
        public bool W_Flag_Stability { get; private set; }
        public bool W_Flag_Zero { get; private set; }
        public bool W_Flag_Tare { get; private set; }
        public bool W_Flag_ManualTare { get; private set; }
        public bool W_Flag_NetoDisp { get; private set; }
        public bool W_Flag_HighRes { get; private set; }
        public int error_status { get; private set; }
        #endregion

        #region Exploring
        /// <summary>The scales that answer on the given serial ports, trying each rate of baudRates.</summary>
        public static List<ALTADOR> ExploreSerial(IEnumerable<string> portNames)
        {
            // Each port tries the rates in order until one identifies a scale, so a silent port
            // takes about 3 s.
            var found = new List<ALTADOR>();
            foreach (string portName in portNames)
            {
                foreach (int baudRate in baudRates)
                {
                    var scale = new ALTADOR(portName, baudRate);
                    try
                    {
                        scale.Init_SerialPort();
                        if (scale.Identify()) { found.Add(scale); break; }
                    }
                    catch (Exception)
                    {
                        // A port that is missing or busy answers nothing.
                    }
                    finally
                    {
                        // Every scale tried is disposed, the ones returned too. A caller reopens
                        // the link with Init_SerialPort, and the values read by Identify stay.
                        scale.Dispose();
                    }
                }
            }
            return found;
        }

        /// <summary>The scales that answer at a UDP address (a broadcast address finds several).</summary>
        public static List<ALTADOR> ExploreUdp(string ip, int remotePort, int localPort)
        {
            var found = new List<ALTADOR>();
            // The constructor parses ip outside the try, so malformed text throws to the caller.
            var probe = new ALTADOR(ip, remotePort, localPort);
            try
            {
                probe.Init_Udp_Comms();
                // One read of SerialNumber goes to ip; on a broadcast address several scales can
                // answer.
                probe.Send(Frame('R', "0001", ""));
                // The 1 s wait restarts with each answer and ends after 1 s with none.
                while (probe.answers.TryTake(out Answer a, 1000))
                {
                    // Keeps one scale per source address.
                    if (a.Cmd == 'r' && a.Code == "0001" && !found.Any(s => s.UdpSendEndpoint.Address.Equals(a.From)))
                    {
                        found.Add(new ALTADOR(a.From.ToString(), remotePort, localPort));
                    }
                }
            }
            catch (SocketException)
            {
                // The local port is taken: nothing can be heard.
            }
            finally
            {
                // The probe's socket closes before the loop below because each found scale binds
                // the same local port.
                probe.Dispose();
            }
            foreach (ALTADOR scale in found)
            {
                // One scale at a time for the same reason: each opens the local port, reads its
                // serial number and name, then closes it.
                scale.Init_Udp_Comms();
                scale.Identify();
                scale.Dispose();
            }
            return found;
        }

        /// <summary>Reads SerialNumber and Name; false when the scale does not answer.</summary>
        private bool Identify()
        {
            if (!Read("SerialNumber")) { return false; }
            // Its result is not checked; only SerialNumber decides whether a scale was found.
            Read("Name");
            return true;
        }
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler WeightChanged;
        public event EventHandler NewStableWeight;
        public event EventHandler Print;
        public event EventHandler Recallscaledef;
        public event EventHandler NameChanged;
        public event EventHandler ConnectProgress;

        private void Notify(params string[] names)
        {
            // Each name is raised in turn on the calling thread, often a pool or timer thread
            // rather than the window's.
            foreach (string name in names) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
        }
        #endregion
    }
}
