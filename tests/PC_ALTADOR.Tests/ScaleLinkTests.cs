/*
 * Exercises the ALTADOR UDP scale client end to end against a StandIn scale created in the same
 * process and listening on a free loopback port. Each test instance gets its own StandIn and two
 * fresh ports; the constructor starts the StandIn listening before any test body runs, and Dispose
 * closes the client first and then the StandIn. Most tests go through Connect, whose steps must
 * run in order before weight frames flow. The tests then drive the StandIn's load, tare, keys or
 * error code and poll the client's properties with WaitFor, because frames arrive asynchronously.
 * Writes are checked on both ends, by reading the StandIn's parameter table by address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using PC_ALTADOR;
using Xunit;
using StandIn = AltadorStandIn.Scale;

namespace PC_ALTADOR.Tests
{
    /// <summary>
    /// The scale link through ALTADOR, against the scale stand-in on 127.0.0.1, used as
    /// MainWindow uses it: Connect explores, choosing a scale disposes it and opens its link
    /// again, then GetScaleDef and Init_Scale.
    /// </summary>
    public class ScaleLinkTests : IDisposable
    {
        private readonly StandIn standIn = new StandIn();
        /// <summary>
        /// The scale side and the PC side get separate ports, so the client and the StandIn never
        /// bind the same endpoint.
        /// </summary>
        private readonly int scalePort = FreePort(), pcPort = FreePort();
        /// <summary>
        /// Stays null in tests that never connect, which is why Dispose uses a null-conditional
        /// call.
        /// </summary>
        private ALTADOR scale;

        public ScaleLinkTests()
        {
            standIn.ListenUdp(scalePort);
        }

        public void Dispose()
        {
            scale?.Dispose();
            standIn.Dispose();
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused loopback port; the client is
        /// disposed on return, so the number is handed out with nothing bound to it.
        /// </summary>
        internal static int FreePort()
        {
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)client.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Polls the condition every 50 ms and returns false once more than the given time has
        /// passed without it holding, so a test fails on the Assert.True instead of hanging. The
        /// condition is checked before the first sleep, so a condition that already holds returns
        /// at once.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds) { return false; }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Connect_Click's exploring, then AltadorList_SelectionChanged's connection.</summary>
        private ALTADOR Connect()
        {
            // Single throws unless exactly one scale answers the exploring, which fails any test
            // that calls Connect.
            scale = ALTADOR.ExploreUdp("127.0.0.1", scalePort, pcPort).Single();
            scale.Dispose();
            scale.Init_Udp_Comms();
            scale.GetScaleDef();
            scale.Init_Scale();
            return scale;
        }

        [Fact]
        public void Exploring_finds_the_scale_by_serial_number_and_name_and_nothing_at_a_silent_port()
        {
            var found = ALTADOR.ExploreUdp("127.0.0.1", scalePort, pcPort);

            Assert.Single(found);
            Assert.Equal(1234567890, found[0].SerialNumber);
            Assert.Equal("ALTADOR", found[0].Name);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, scalePort), found[0].UdpSendEndpoint);
            Assert.Empty(ALTADOR.ExploreUdp("127.0.0.1", FreePort(), pcPort));
        }

        [Fact]
        public void Connecting_reads_the_definition_with_progress_after_each_parameter()
        {
            // The handler is attached before GetScaleDef, so every progress event raised while
            // reading the definition is counted.
            scale = ALTADOR.ExploreUdp("127.0.0.1", scalePort, pcPort).Single();
            int progress = 0;
            scale.ConnectProgress += (s, e) => progress++;
            scale.Dispose();
            scale.Init_Udp_Comms();
            scale.GetScaleDef();

            // One progress event per parameter in the StandIn's factory table, so the count equals
            // that table's size.
            Assert.Equal(StandIn.Factory.Count, progress);
            Assert.Equal("ALTADOR-X", scale.Type);
            Assert.Equal("kg", scale.W_Unit);
            Assert.Equal(15, scale.CurMax);
            Assert.Equal(5, scale.CurEsc);
            Assert.Equal(3, scale.DecimalPlaces);
            Assert.Equal("Single range", scale.RangeMode);
            Assert.Equal("Max 15kg Min 0.1kg e=0.005kg", scale.DefinitionString);
            Assert.Equal(250, scale.CtsEsc);
            Assert.Equal("12.0 Vcc", scale.VinVolt);
            // The definition read alone leaves ConnectState true; the weight test shows it false
            // once Init_Scale has the stream running.
            Assert.True(scale.ConnectState);
        }

        [Fact]
        public void A_weight_frame_sets_gross_tare_net_display_and_flags()
        {
            Connect();
            standIn.Tare = 2;
            // Net is gross minus tare: 12.5 - 2 = 10.5, shown with the three decimal places read
            // from the definition as "10.500 kg".
            standIn.SetLoad(12.5);

            Assert.True(WaitFor(() => scale.W_Display == "10.500 kg" && scale.W_Flag_Stability));
            Assert.Equal(12.5, scale.W_Brut);
            Assert.Equal(2, scale.W_Tare);
            Assert.Equal(10.5, scale.W_Net);
            Assert.True(scale.W_Flag_Tare && scale.W_Flag_NetoDisp);
            Assert.False(scale.W_Flag_Zero || scale.W_Flag_ManualTare || scale.W_Flag_HighRes);
            Assert.Equal(0, scale.error_status);
            Assert.False(scale.ConnectState);

            standIn.Tare = 0;
            standIn.HighResolution = true;
            standIn.SetLoad(0);
            // With high resolution on, the display gains one decimal, so zero load shows four
            // places instead of three.
            Assert.True(WaitFor(() => scale.W_Display == "0.0000 kg"));
            Assert.True(scale.W_Flag_Zero && scale.W_Flag_HighRes);
        }

        [Fact]
        public void NewStableWeight_comes_once_per_stable_period_after_the_stability_time()
        {
            Connect();
            int stable = 0;
            // After the load settles, no event comes within 500 ms, exactly one comes later, and
            // none follows in the next second; a new load starts a new stable period and gives the
            // second event.
            scale.StabilityTime = 1;
            scale.NewStableWeight += (s, e) => stable++;
            standIn.SetLoad(3);
            Assert.True(WaitFor(() => scale.W_Brut == 3 && scale.W_Flag_Stability));
            Thread.Sleep(500);
            Assert.Equal(0, stable);

            Assert.True(WaitFor(() => stable == 1));
            Thread.Sleep(1000);
            Assert.Equal(1, stable);

            standIn.SetLoad(4);
            Assert.True(WaitFor(() => stable == 2));
        }

        [Fact]
        public void The_print_key_raises_Print_once_until_printing_is_cleared_and_the_acknowledgement_reaches_the_scale()
        {
            Connect();
            int prints = 0;
            scale.Print += (s, e) => prints++;
            standIn.PressPrint();
            Assert.True(WaitFor(() => prints == 1));
            Assert.True(scale.printing);
            // A press while printing is still set is not reported again.
            standIn.PressPrint();
            Thread.Sleep(500);
            Assert.Equal(1, prints);

            // As Scale_Print acknowledges and clears it.
            scale.PrintAck(string.Format("\x000200{0:X2}p010701R00\x0003\r\n", scale.Id));
            scale.printing = false;
            standIn.PressPrint();
            Assert.True(WaitFor(() => prints == 2));
            // The acknowledgement sent by PrintAck is the one the StandIn records, here checked by
            // its "R".
            Assert.True(WaitFor(() => standIn.PrintAcks.Contains("R")));
        }

        [Fact]
        public void A_write_is_stored_by_the_scale_and_a_Name_write_raises_NameChanged()
        {
            Connect();
            int named = 0;
            scale.NameChanged += (s, e) => named++;

            scale.Name = "LINE 2";
            scale.SlopeFactor = 62.5;
            scale.Id = 10;
            scale.Sw_Lin = "1";

            Assert.Equal(1, named);
            Assert.Equal("LINE 2", standIn[0x0002]);
            Assert.Equal("62.5", standIn[0x0113]);
            // Id 10 is stored as two hex digits, "0A".
            Assert.Equal("0A", standIn[0x0003]);
            Assert.Equal(10, scale.Id);
            Assert.Equal("1", standIn[0x0120]);
            // Reading the name back by address returns the value the StandIn stored.
            Assert.Equal("LINE 2", scale.Get_Param(2, 3));
        }

        [Fact]
        public void A_refused_or_unanswered_write_keeps_the_old_value()
        {
            Connect();
            scale.BaudRateCode = 7;
            // The StandIn refuses this code, so the property stays at the old value 0 on both
            // ends.
            Assert.Equal(0, scale.BaudRateCode);
            Assert.Equal("0", standIn[0x000A]);

            // With the StandIn closed the write gets no answer, and the name keeps its previous
            // value.
            standIn.Dispose();
            scale.Name = "NOBODY";
            Assert.Equal("ALTADOR", scale.Name);
        }

        [Fact]
        public void Get_Param_reads_InitZero_as_274_and_gives_a_dash_from_a_silent_port()
        {
            Connect();
            Assert.Equal("120000", scale.Get_Param(274, 5));

            // A client made directly on two unused ports, with nothing listening on the scale
            // port.
            using (var silent = new ALTADOR("127.0.0.1", FreePort(), FreePort()))
            {
                silent.Init_Udp_Comms();
                // An unanswered read gives "-" rather than throwing.
                Assert.Equal("-", silent.Get_Param(274, 2));
            }
        }

        [Fact]
        public void An_error_code_reaches_error_status_and_the_display()
        {
            Connect();
            standIn.Error = 0x12;
            // The error code is shown as two hex digits, so 0x12 appears as "Error 12".
            Assert.True(WaitFor(() => scale.W_Display == "Error 12"));
            Assert.Equal(0x12, scale.error_status);
        }

        [Fact]
        public void After_a_restart_the_stream_comes_back_with_Recallscaledef()
        {
            Connect();
            // Waiting for ConnectState to drop first makes sure the stream is running before the
            // command is sent.
            Assert.True(WaitFor(() => !scale.ConnectState));
            int recalled = 0;
            scale.Recallscaledef += (s, e) => recalled++;

            // As ResetScale_Click sends it over UDP.
            scale.SendCommand("\u0002" + "00" + "FFE99990000" + '\u0003' + "\r\n");
            standIn.SetLoad(1.5);
            // The longer timeout allows for the StandIn's restart before Recallscaledef is raised.
            Assert.True(WaitFor(() => recalled == 1, 10000));
            Assert.True(WaitFor(() => scale.W_Brut == 1.5 && !scale.ConnectState));
        }

        [Fact]
        public void The_adjustment_session_stores_the_zero_read_through_parameter_274()
        {
            Connect();
            scale.GetAdcCts = true;
            standIn.SetLoad(10);
            // With GetAdcCts set the client takes raw counts from the frames; at load 10 the
            // StandIn reports 120000 + 50 * 10000 = 620000.
            Assert.True(WaitFor(() => scale.AdcCts == 120000 + 50 * 10000));

            // AdjustSpan_Click's steps, with a calibration weight of 10.
            scale.SendCommand("\u0002" + "00" + "FFE10100000" + '\u0003' + "\r\n");
            Assert.True(standIn.Adjusting);
            long zero = Convert.ToInt64(scale.Get_Param(274, 5));
            scale.InitZero = zero;
            // Worked through: (620000 - 120000) / (10 * 10^3) = 50, the value expected at address
            // 0x0113.
            scale.SlopeFactor = (scale.AdcCts - zero) / (10 * Math.Pow(10, scale.DecimalPlaces));
            scale.SendCommand("\u0002" + "00" + "FFE10110000" + '\u0003' + "\r\n");

            Assert.False(standIn.Adjusting);
            Assert.Equal("50", standIn[0x0113]);
        }

        [Fact]
        public void ExecutingHash_gives_the_MD5_of_the_running_main_module()
        {
            // MainModule is the executable of the running process, which under a test runner is
            // the host executable and not the test assembly.
            string file = Process.GetCurrentProcess().MainModule.FileName;
            using (var md5 = MD5.Create())
            {
                // Uppercase hex of the MD5 digest, two characters per byte, giving 32 characters.
                string expected = string.Concat(md5.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("X2")));
                Assert.Equal(expected, ExecutingHash.GetFileHash());
            }
        }
    }
}
