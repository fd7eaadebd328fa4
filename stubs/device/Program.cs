// Stand-in for the ESP32-S3 enhancer device: no device is to be had here. It reads the '@' lines
// of the serial protocol on stdin and answers on stdout; stubs/start.sh runs it behind a
// pseudo-terminal with socat. Every line it receives is echoed to stderr as "< line".
// Options: --pump V1|V2 (the profile it was flashed with, default V2), --build <build string>,
// --guard2 (a GUARD=2 device), --sensor-fault bottle|tube (that heater's sensor reports open).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

internal static class Program
{
    private static readonly Dictionary<string, int> outputs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private static double pressure = 520;
    private static double bottleTemperature = 25;
    private static double tubeTemperature = 25;
    private static int pressureZero;
    private static bool paused;
    private static string wifi = "saved";

    private static int Main(string[] args)
    {
        bool v1 = Option(args, "--pump", "V2").Equals("V1", StringComparison.OrdinalIgnoreCase);
        string build = Option(args, "--build", "2026.12.11-r36-v8-no-response");
        string fault = Option(args, "--sensor-fault", "none");
        int guard = args.Contains("--guard2") ? 2 : 1;
        Stopwatch clock = Stopwatch.StartNew();
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            Console.Error.WriteLine("< " + line);
            Advance(clock.Elapsed.TotalSeconds, fault);
            clock.Restart();
            string[] words = line.Split(' ');
            string command = words[0].ToUpperInvariant();
            if (command == "@HELLO")
                Reply("@INFO proto=4 build=" + build);
            else if (line.Equals("@GET STATUS", StringComparison.OrdinalIgnoreCase))
                Reply(String.Format(CultureInfo.InvariantCulture,
                    "@STATUS p1_raw={0} p_zero_raw={1} p_limit_raw=1200 p_err=0 tb={2} tt={3} b_err={4} t_err={5} oil={6} oil_freq_hz={7} oil_min={8} oil_max={9} paused={10} guard_rev={11} wifi={12}",
                    (int)pressure, pressureZero, fault == "bottle" ? "nan" : bottleTemperature.ToString("0.0", CultureInfo.InvariantCulture),
                    fault == "tube" ? "nan" : tubeTemperature.ToString("0.0", CultureInfo.InvariantCulture),
                    fault == "bottle" ? "open" : "0", fault == "tube" ? "open" : "0", Output("OIL"),
                    v1 ? 5000 : 16000, v1 ? 56 : 74, v1 ? 186 : 158, paused ? 1 : 0, guard, wifi));
            else if (command == "@OUT" || command == "@HEAT" || command == "@DIY")
            {
                foreach (string word in words.Skip(1))
                {
                    string[] pair = word.Split('=');
                    int value;
                    if (pair.Length != 2 || !Int32.TryParse(pair[1], out value))
                    {
                        Reply("@ERR BAD_ARG " + word);
                        goto next;
                    }
                    outputs[command.Substring(1) + "." + pair[0]] = value;
                }
                Reply("@OK " + command.Substring(1));
            }
            else if (command == "@STOP")
            {
                outputs.Clear();
                paused = true;
                Reply("@OK STOP");
            }
            else if (command == "@RESUME")
            {
                paused = false;
                Reply("@OK RESUME");
            }
            else if (command == "@ZERO")
            {
                pressureZero = (int)pressure;
                Reply("@OK ZERO p_zero_raw=" + pressureZero);
            }
            else if (line.Equals("@WIFI RESET", StringComparison.OrdinalIgnoreCase))
            {
                wifi = "portal";
                Console.Error.WriteLine("WIFI RESET: saved network forgotten, provisioning portal started");
                Reply("@OK WIFI RESET portal=192.168.69.1");
            }
            else
                Reply("@ERR UNKNOWN " + words[0]);
            next:;
        }
        return 0;
    }

    /// <summary>
    /// Moves the readings on by the time since the last line: AIR with VALVE=1 inflates, VAC with
    /// VALVE2=1 deflates, and each heater approaches its setpoint while on, the room otherwise.
    /// After @STOP every output stays off until @RESUME.
    /// </summary>
    private static void Advance(double seconds, string fault)
    {
        if (Output("OUT.AIR") > 0 && Output("OUT.VALVE") == 1)
            pressure = Math.Min(1700, pressure + Output("OUT.AIR") * 3 * seconds);
        if (Output("OUT.VAC") > 0 && Output("OUT.VALVE2") == 1)
            pressure = Math.Max(100, pressure - Output("OUT.VAC") * 3 * seconds);
        bottleTemperature = Approach(bottleTemperature, Output("HEAT.B_EN") == 1 && fault != "bottle" ? Output("HEAT.B_SET") : 25, seconds);
        tubeTemperature = Approach(tubeTemperature, Output("HEAT.T_EN") == 1 && fault != "tube" ? Output("HEAT.T_SET") : 25, seconds);
    }

    private static double Approach(double value, double target, double seconds)
    {
        double step = 0.5 * seconds;
        return Math.Abs(target - value) <= step ? target : value + Math.Sign(target - value) * step;
    }

    private static int Output(string key)
    {
        int value;
        if (key == "OIL") key = "OUT.OIL";
        return !paused && outputs.TryGetValue(key, out value) ? value : 0;
    }

    private static void Reply(string line)
    {
        Console.Out.Write(line + "\n");
        Console.Out.Flush();
    }

    private static string Option(string[] args, string name, string fallback)
    {
        int index = Array.IndexOf(args, name);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
    }
}
