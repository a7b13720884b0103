// Stand-in for the data objects of the SCS telemetry SDK client (SCSSdkClient.Object), which no
// registry serves. It holds only the members that src/Program.cs reads.
using System;

namespace SCSSdkClient.Object
{
    /// <summary>
    /// Plain public-field data classes that SCSSdkTelemetry.Read fills once per frame. Nothing here
    /// checks or derives a value, and GameVersion stays null when the version text does not parse.
    /// </summary>
    public enum SCSGame
    {
        Ets2,
        Ats,
    }

    public class SCSTelemetry
    {
        public ulong Timestamp;
        public SCSGame Game;
        public Version GameVersion;
        public bool SdkActive, Paused;
        public Truck TruckValues;
        public Navigation NavigationValues;
        public Controls ControlValues;
        public Trailer[] TrailerValues;
    }

    public class Truck
    {
        public TruckCurrent CurrentValues;
    }

    public class TruckCurrent
    {
        public Dashboard DashboardValues;
        public Motor MotorValues;
        public Lights LightsValues;
        public TruckDamage DamageValues;
        public Placement PositionValue;
    }

    public class Dashboard
    {
        public Speed Speed;
        public float RPM;
        public int GearDashboards;
        public Fuel FuelValue;
        public float Odometer, WaterTemperature, OilPressure, BatteryVoltage, AdBlue;
        public bool CruiseControl, Wipers;
    }

    public class Speed
    {
        public float Kph;
    }

    public class Fuel
    {
        public float Amount, Range, AverageConsumption;
    }

    public class Motor
    {
        public Brakes BrakeValues;
    }

    public class Brakes
    {
        public float AirPressure;
        public bool ParkingBrake;
    }

    public class Lights
    {
        public bool Parking, BeamLow, BeamHigh, Brake, Reverse, Beacon, HazardWarningLights, BlinkerLeftOn, BlinkerRightOn;
    }

    public class TruckDamage
    {
        public float Engine, Transmission, Cabin, Chassis, WheelsAvg;
    }

    public class Placement
    {
        public Vector Position;
    }

    public class Vector
    {
        public double X, Y, Z;
    }

    public class Navigation
    {
        public Speed SpeedLimit;
    }

    public class Controls
    {
        public Input InputValues;
    }

    public class Input
    {
        public float Brake, Throttle;
    }

    public class Trailer
    {
        public bool Attached;
        public TrailerDamage DamageValues;
    }

    public class TrailerDamage
    {
        public float Body, Cargo, Chassis, Wheels;
    }
}
