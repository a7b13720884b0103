// Stand-in for the SCS telemetry SDK client, which no registry serves. It maps the file that
// stands for the shared memory (see README) read-only and reads it through the mapped view.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using SCSSdkClient.Object;

namespace SCSSdkClient
{
    /// <summary>
    /// Opens the map's temp file as a read-only memory-mapped view. If that throws, the exception
    /// is kept in Error and no reading thread starts, so Data never fires. Otherwise a background
    /// thread rereads the whole frame from position 0 every 25 ms. It raises Data with a flag that
    /// is true whenever the timestamp differs from the previous read, the first read included.
    /// </summary>
    public class SCSSdkTelemetry
    {
        const int ReadIntervalMs = 25;

        readonly MemoryMappedViewStream view;
        ulong? lastTimestamp;

        public event Action<SCSTelemetry, bool> Data;

        public Exception Error { get; }

        public SCSSdkTelemetry(string map)
        {
            // Linux has no named shared memory: the name after the last '\' is a file in the temp folder.
            var path = Path.Combine(Path.GetTempPath(), map.Substring(map.LastIndexOf('\\') + 1));
            try
            {
                var file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
                view = file.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
            }
            catch (Exception e)
            {
                Error = e;
                return;
            }
            new Thread(Run) { IsBackground = true }.Start();
        }

        void Run()
        {
            var reader = new BinaryReader(view);
            while (true)
            {
                Thread.Sleep(ReadIntervalMs);
                view.Position = 0;
                var data = Read(reader);
                var updated = data.Timestamp != lastTimestamp;
                lastTimestamp = data.Timestamp;
                Data?.Invoke(data, updated);
            }
        }

        // The layout, in this order: timestamp (ulong), ats (bool), version (string), then every value as
        // a double (a bool is 1 or 0), then the trailer count (int) and that many trailers.
        static SCSTelemetry Read(BinaryReader r)
        {
            float F() => (float)r.ReadDouble();
            bool B() => r.ReadDouble() != 0;
            var d = new SCSTelemetry
            {
                Timestamp = r.ReadUInt64(),
                Game = r.ReadBoolean() ? SCSGame.Ats : SCSGame.Ets2,
                GameVersion = Version.TryParse(r.ReadString(), out var version) ? version : null,
                SdkActive = B(),
                Paused = B(),
                TruckValues = new Truck
                {
                    CurrentValues = new TruckCurrent
                    {
                        DashboardValues = new Dashboard
                        {
                            Speed = new Speed { Kph = F() }, RPM = F(), GearDashboards = (int)r.ReadDouble(),
                            FuelValue = new Fuel { Amount = F(), Range = F(), AverageConsumption = F() },
                            Odometer = F(), WaterTemperature = F(), OilPressure = F(), BatteryVoltage = F(), AdBlue = F(),
                            CruiseControl = B(), Wipers = B(),
                        },
                        MotorValues = new Motor { BrakeValues = new Brakes { AirPressure = F(), ParkingBrake = B() } },
                        LightsValues = new Lights
                        {
                            Parking = B(), BeamLow = B(), BeamHigh = B(), Brake = B(), Reverse = B(), Beacon = B(),
                            HazardWarningLights = B(), BlinkerLeftOn = B(), BlinkerRightOn = B(),
                        },
                        DamageValues = new TruckDamage { Engine = F(), Transmission = F(), Cabin = F(), Chassis = F(), WheelsAvg = F() },
                        PositionValue = new Placement { Position = new Vector { X = r.ReadDouble(), Y = r.ReadDouble(), Z = r.ReadDouble() } },
                    },
                },
                NavigationValues = new Navigation { SpeedLimit = new Speed { Kph = F() } },
                ControlValues = new Controls { InputValues = new Input { Brake = F(), Throttle = F() } },
                TrailerValues = new Trailer[r.ReadInt32()],
            };
            for (var i = 0; i < d.TrailerValues.Length; i++)
            {
                d.TrailerValues[i] = new Trailer
                {
                    Attached = B(),
                    DamageValues = new TrailerDamage { Body = F(), Cargo = F(), Chassis = F(), Wheels = F() },
                };
            }
            return d;
        }
    }
}
