// Plain stand-in for the game with its SCS telemetry plugin, which this machine lacks. It creates the
// file that stands for the shared memory and writes a frame every ~20 ms, in the layout that
// stubs/SCSSdkClient reads, until its standard input ends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Game
{
    static class Program
    {
        const string DefaultMap = @"Local\BriroRia";
        const int FrameIntervalMs = 20;
        const int FileSize = 4096;

        // The values in the order that SCSSdkTelemetry reads them.
        static readonly string[] Names =
        {
            "sdk", "paused", "speed", "rpm", "gear", "fuel", "fuelRange", "fuelConsumption", "odometer",
            "waterTemp", "oilPressure", "batteryVoltage", "adblue", "cruise", "wipers", "airPressure", "parkingBrake",
            "parking", "beamLow", "beamHigh", "brake", "reverse", "beacon", "hazard", "blinkerLeft", "blinkerRight",
            "engine", "transmission", "cabin", "chassis", "wheels", "posX", "posY", "posZ",
            "speedLimit", "userBrake", "userThrottle",
        };
        static readonly string[] TrailerNames = { "attached", "body", "cargo", "chassis", "wheels" };

        static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        static void Main(string[] args)
        {
            string mapName = DefaultMap;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-map") mapName = args[i + 1];
            }
            Set(string.Join(' ', args));

            var input = Task.Run(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) Set(line);
            });
            var path = Path.Combine(Path.GetTempPath(), mapName.Substring(mapName.LastIndexOf('\\') + 1));
            using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            file.SetLength(FileSize);
            var writer = new BinaryWriter(file);
            do
            {
                writer.Seek(0, SeekOrigin.Begin);
                lock (Values) Write(writer);
                writer.Flush();
            }
            while (!input.Wait(FrameIntervalMs));
        }

        static void Set(string pairs)
        {
            lock (Values)
            {
                foreach (var pair in pairs.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var nameValue = pair.Split('=', 2);
                    if (nameValue.Length == 2) Values[nameValue[0]] = nameValue[1];
                }
            }
        }

        static void Write(BinaryWriter w)
        {
            // Microseconds since the start, as a game's timestamp, advancing with every frame.
            w.Write((ulong)Clock.Elapsed.TotalMicroseconds);
            w.Write(Values.GetValueOrDefault("game") == "ats");
            w.Write(Values.GetValueOrDefault("version", ""));
            foreach (var name in Names) w.Write(Number(name));
            var trailers = (int)Number("trailers");
            w.Write(trailers);
            for (var i = 0; i < trailers; i++)
            {
                foreach (var name in TrailerNames) w.Write(Number("trailer" + i + "." + name));
            }
        }

        // A value not given is 0 or false; true is 1.
        static double Number(string name)
        {
            var text = Values.GetValueOrDefault(name, "");
            if (text == "true") return 1;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }
    }
}
