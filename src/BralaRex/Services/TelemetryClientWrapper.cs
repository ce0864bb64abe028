using System;
using Newtonsoft.Json;
using SVappsLAB.iRacingTelemetrySDK;
using BralaRex.Models;

namespace BralaRex.Services
{
    /// <summary>
    /// Definiert die benötigten Telemetrie-Variablen für den Anonymisierungs-Algorithmus.
    /// Nur diese Variablen werden aus der IBT-Datei gelesen.
    /// </summary>
    [RequiredTelemetryVars(
        // Basic
        "Speed", "RPM", "Gear", "Throttle", "Brake", "Clutch",
        // Input
        "SteeringWheelAngle",
        // Motion
        "LatAccel", "LongAccel", "VertAccel", "YawRate", "PitchRate", "RollRate",
        "VelocityX", "VelocityY", "VelocityZ",
        // Position
        "Lat", "Lon", "Alt", "LapDistPct",
        // Tires
        "LFtempL", "LFtempM", "LFtempR", "RFtempL", "RFtempM", "RFtempR",
        "LRtempL", "LRtempM", "LRtempR", "RRtempL", "RRtempM", "RRtempR",
        "LFwearL", "LFwearM", "LFwearR", "RFwearL", "RFwearM", "RFwearR",
        "LRwearL", "LRwearM", "LRwearR", "RRwearL", "RRwearM", "RRwearR",
        "LFpressure", "RFpressure", "LRpressure", "RRpressure",
        // Powertrain
        "FuelLevel", "FuelUsePerHour", "OilTemp", "OilPress", "WaterTemp",
        "EngineWarnings", "Voltage", "ManifoldPress",
        // Lap Timing
        "Lap", "LapCompleted", "LapCurrentLapTime", "LapLastLapTime",
        "LapBestLapTime", "LapDeltaToBestLap", "LapDeltaToOptimalLap",
        // Session
        "SessionTime", "SessionTimeRemain",
        // Environment
        "TrackTemp", "AirTemp", "AirPressure", "AirDensity", "WindVel", "WindDir",
        "RelativeHumidity", "TrackWetness", "Precipitation", "PlayerTrackSurface",
        // Car Status
        "IsOnTrack", "IsOnTrackCar", "OnPitRoad", "SessionFlags",
        // Brake & Balance
        "dcBrakeBias",
        // Time of Day
        "SessionTimeOfDay",
        // Incidents
        "PlayerCarMyIncidentCount"
    )]
    public class TelemetryClientWrapper
    {
    }
}
