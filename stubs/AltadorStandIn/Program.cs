// Console of the ALTADOR stand-in (a device, not rebuilt here): starts it on a UDP port of
// 127.0.0.1 or on a serial port, then takes typed commands.
using System;
using System.Globalization;

namespace AltadorStandIn
{
    public static class Program
    {
        private const string Usage = "AltadorStandIn --udp PORT | --serial NAME\r\n"
            + "commands: w LOAD (load in display units), t TARE, m (manual tare on/off), h (high resolution on/off),\r\n"
            + "          e CODE (error code, 0 for none), p (print key), a (print acknowledgements received), q (quit)";

        public static int Main(string[] args)
        {
            var scale = new Scale();
            if (args.Length == 2 && args[0] == "--udp") { scale.ListenUdp(int.Parse(args[1])); }
            else if (args.Length == 2 && args[0] == "--serial") { scale.OpenSerial(args[1]); }
            else { Console.WriteLine(Usage); return 1; }
            Console.WriteLine("ALTADOR stand-in ready, serial number " + scale[0x0001] + ".\r\n" + Usage);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "q")
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) { continue; }
                double value = words.Length > 1 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
                switch (words[0])
                {
                    case "w": scale.SetLoad(value); break;
                    case "t": scale.Tare = value; break;
                    case "m": scale.ManualTare = !scale.ManualTare; break;
                    case "h": scale.HighResolution = !scale.HighResolution; break;
                    case "e": scale.Error = (int)value; break;
                    case "p": scale.PressPrint(); break;
                    case "a": lock (scale.PrintAcks) { Console.WriteLine(string.Join("\r\n", scale.PrintAcks)); } break;
                    default: Console.WriteLine(Usage); break;
                }
            }
            scale.Dispose();
            return 0;
        }
    }
}
