/*
 * Runs a console bridge that opens game telemetry through SCSSdkClient and writes one JSON object
 * per line to stdout for another process to read. Main subscribes a handler to the telemetry Data
 * event, and that handler turns each updated snapshot into JSON through BuildJson. BuildJson uses
 * AppendFloat and AppendDouble for numeric members. The handler and Main's idle loop share the
 * lastEmit tick, so the idle "waiting_game" status only appears after two seconds with no data
 * line. If opening the shared memory fails, Main prints an error status every two seconds and
 * never returns.
 */
using System;
using System.Globalization;
using System.Text;
using SCSSdkClient;
using SCSSdkClient.Object;

namespace WelroNex
{
    /// <summary>
    /// Lê a memória compartilhada SCS Telemetry e publica JSON no stdout.
    /// </summary>
    static class Program
    {
        const string DefaultMap = @"Local\BriroRia";
        const int OutputIntervalMs = 150;
        const int ErrorIntervalMs = 2000;

        static int Main(string[] args)
        {
            string mapName = DefaultMap;
            // The loop stops one short of the end, so args[i + 1] is always in range. A trailing
            // "-map" with no value is ignored, and if "-map" is given more than once, the last one
            // wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-map") mapName = args[i + 1];
            }

            Console.Out.Flush();
            var telemetry = new SCSSdkTelemetry(mapName);
            // Starting from the current tick means the first data line waits at least
            // OutputIntervalMs. Tick differences are taken by subtraction, which under default
            // unchecked arithmetic stays correct when TickCount wraps.
            int lastEmit = Environment.TickCount;
            int lastError = 0;

            telemetry.Data += (SCSTelemetry data, bool updated) =>
            {
                if (!updated) return;
                var now = Environment.TickCount;
                // Throttles output to at most one line per 150 ms. Updates that arrive sooner are
                // dropped, not queued. For example, updates at 100 ms and 160 ms after the last
                // line: the first is skipped and the second is written.
                if (now - lastEmit < OutputIntervalMs) return;
                lastEmit = now;
                Console.WriteLine(BuildJson(data));
                Console.Out.Flush();
            };

            // Error is checked after subscribing. On failure, this branch loops forever, and the
            // loop after it is never reached.
            if (telemetry.Error != null)
            {
                Console.Error.WriteLine("TELEMETRY_BRIDGE_ERROR " + telemetry.Error.Message);
                Console.Out.Flush();
                while (true)
                {
                    var now = Environment.TickCount;
                    // lastError starts at 0, so the first error line normally goes out on the
                    // first pass instead of after two seconds.
                    if (now - lastError >= ErrorIntervalMs)
                    {
                        lastError = now;
                        Console.WriteLine("{\"ok\":false,\"error\":\"mmf_open_failed\"}");
                        Console.Out.Flush();
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }

            while (true)
            {
                var now = Environment.TickCount;
                // The data handler also resets lastEmit, so this status line is written only when
                // no data line has gone out for ErrorIntervalMs.
                if (now - lastEmit >= ErrorIntervalMs)
                {
                    lastEmit = now;
                    Console.WriteLine("{\"ok\":true,\"sdk\":false,\"error\":\"waiting_game\"}");
                    Console.Out.Flush();
                }
                System.Threading.Thread.Sleep(100);
            }
        }

        static string BuildJson(SCSTelemetry d)
        {
            var sb = new StringBuilder(256);
            // The object opens with "ok" so that every later member, including those from the
            // helpers, can start with a comma.
            sb.Append("{\"ok\":true");
            sb.Append(",\"sdk\":").Append(d.SdkActive ? "true" : "false");
            sb.Append(",\"game\":\"").Append(d.Game == SCSGame.Ats ? "ats" : "ets2").Append('"');
            sb.Append(",\"gameVersion\":\"").Append(d.GameVersion?.ToString() ?? "").Append('"');
            sb.Append(",\"paused\":").Append(d.Paused ? "true" : "false");
            sb.Append(",\"ts\":").Append(d.Timestamp);

            // Each group below is written only when its section is non-null. Inner values that are
            // missing still appear as JSON null through AppendFloat.
            var dash = d.TruckValues?.CurrentValues?.DashboardValues;
            if (dash != null)
            {
                AppendFloat(sb, "speed", dash.Speed?.Kph);
                AppendFloat(sb, "speedLimit", d.NavigationValues?.SpeedLimit?.Kph);
                AppendFloat(sb, "rpm", dash.RPM);
                sb.Append(",\"gear\":").Append(dash.GearDashboards);
                AppendFloat(sb, "fuel", dash.FuelValue?.Amount);
                AppendFloat(sb, "fuelRange", dash.FuelValue?.Range);
                AppendFloat(sb, "fuelConsumption", dash.FuelValue?.AverageConsumption);
                AppendFloat(sb, "odometer", dash.Odometer);
                AppendFloat(sb, "waterTemp", dash.WaterTemperature);
                AppendFloat(sb, "oilPressure", dash.OilPressure);
                AppendFloat(sb, "batteryVoltage", dash.BatteryVoltage);
                AppendFloat(sb, "adblue", dash.AdBlue);
                AppendFloat(sb, "airPressure", d.TruckValues?.CurrentValues?.MotorValues?.BrakeValues?.AirPressure);
                // Comparing with true makes a missing brake section read as false.
                sb.Append(",\"parkingBrake\":").Append(
                    d.TruckValues?.CurrentValues?.MotorValues?.BrakeValues?.ParkingBrake == true ? "true" : "false");
                sb.Append(",\"cruise\":").Append(dash.CruiseControl ? "true" : "false");
                sb.Append(",\"wipers\":").Append(dash.Wipers ? "true" : "false");
            }

            var input = d.ControlValues?.InputValues;
            if (input != null)
            {
                AppendFloat(sb, "userBrake", input.Brake);
                AppendFloat(sb, "userThrottle", input.Throttle);
            }

            var lights = d.TruckValues?.CurrentValues?.LightsValues;
            if (lights != null)
            {
                sb.Append(",\"lights\":{");
                sb.Append("\"parking\":").Append(lights.Parking ? "true" : "false");
                sb.Append(",\"beamLow\":").Append(lights.BeamLow ? "true" : "false");
                sb.Append(",\"beamHigh\":").Append(lights.BeamHigh ? "true" : "false");
                sb.Append(",\"brake\":").Append(lights.Brake ? "true" : "false");
                sb.Append(",\"reverse\":").Append(lights.Reverse ? "true" : "false");
                sb.Append(",\"beacon\":").Append(lights.Beacon ? "true" : "false");
                sb.Append(",\"hazard\":").Append(lights.HazardWarningLights ? "true" : "false");
                sb.Append(",\"blinkerLeft\":").Append(lights.BlinkerLeftOn ? "true" : "false");
                sb.Append(",\"blinkerRight\":").Append(lights.BlinkerRightOn ? "true" : "false");
                sb.Append('}');
            }

            var dmg = d.TruckValues?.CurrentValues?.DamageValues;
            if (dmg != null)
            {
                // Reports only the worst component. For example, engine 0.1, transmission 0.3,
                // cabin 0.05, chassis 0.2 and wheels 0 give 0.3.
                float worst = Math.Max(Math.Max(dmg.Engine, dmg.Transmission), Math.Max(Math.Max(dmg.Cabin, dmg.Chassis), dmg.WheelsAvg));
                AppendFloat(sb, "truckDamage", worst);
            }

            var trailers = d.TrailerValues;
            if (trailers != null)
            {
                // The -1 marks that no attached trailer with damage values has been seen yet. If
                // it stays below 0, trailerDamage is left out of the output.
                double worstTrailer = -1;
                foreach (var trailer in trailers)
                {
                    if (trailer == null || !trailer.Attached || trailer.DamageValues == null) continue;
                    var tdmg = trailer.DamageValues;
                    var val = Math.Max(Math.Max(tdmg.Body, tdmg.Cargo), Math.Max(tdmg.Chassis, tdmg.Wheels));
                    if (val > worstTrailer) worstTrailer = val;
                }
                if (worstTrailer >= 0) AppendFloat(sb, "trailerDamage", (float)worstTrailer);
            }

            var pos = d.TruckValues?.CurrentValues?.PositionValue?.Position;
            if (pos != null)
            {
                AppendDouble(sb, "posX", pos.X);
                AppendDouble(sb, "posY", pos.Y);
                AppendDouble(sb, "posZ", pos.Z);
            }

            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Uses the "0.##" format with invariant culture, so the decimal separator is always a dot,
        /// there are at most two decimals and trailing zeros are dropped. For example, 88.5 gives
        /// "88.5", 3.0 gives "3" and 1234.567 gives "1234.57", while a missing value gives null.
        /// </summary>
        static void AppendFloat(StringBuilder sb, string name, float? v)
        {
            sb.Append(',').Append('"').Append(name).Append("\":");
            sb.Append(v.HasValue ? v.Value.ToString("0.##", CultureInfo.InvariantCulture) : "null");
        }

        /// <summary>
        /// Positions are cut to two decimals by the same format. Any precision beyond that is lost
        /// in the output.
        /// </summary>
        static void AppendDouble(StringBuilder sb, string name, double v)
        {
            sb.Append(',').Append('"').Append(name).Append("\":");
            sb.Append(v.ToString("0.##", CultureInfo.InvariantCulture));
        }
    }
}
