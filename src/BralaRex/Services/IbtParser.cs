using BralaRex.Models;
using static BralaRex.Services.LoggingService;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography;
using SVappsLAB.iRacingTelemetrySDK;

namespace BralaRex.Services
{
    /// <summary>
    /// Progress information for IBT parsing operations.
    /// Reports percentage complete and current stage name for UI display.
    /// </summary>
    public class ParseProgress
    {
        /// <summary>Percentage complete (0-100).</summary>
        public int Percent { get; set; }
        /// <summary>Current parsing stage name.</summary>
        public string Stage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Tracks per-lap statistics accumulated during IBT sample iteration.
    /// Used to populate LapData records in the uploaded telemetry.
    /// </summary>
    internal class LapStatistics
    {
        /// <summary>Lap number this statistics block tracks.</summary>
        public int LapNumber { get; set; }
        /// <summary>Best lap time recorded for this lap.</summary>
        public double? BestLapTime { get; set; }
        /// <summary>Number of incidents during this lap.</summary>
        public int IncidentCount { get; set; }
        /// <summary>Fuel level at start of lap.</summary>
        public float? FuelStart { get; set; }
        /// <summary>Fuel level at end of lap.</summary>
        public float? FuelEnd { get; set; }
        /// <summary>Incident count at start of lap (for delta calculation).</summary>
        public int IncidentCountStart { get; set; }
        /// <summary>Incident count at end of lap (for delta calculation).</summary>
        public int IncidentCountEnd { get; set; }
        /// <summary>SessionTime when the current sub-sector started.</summary>
        public double? SectorStartTime { get; set; }
        /// <summary>Whether this lap is valid.</summary>
        public bool Valid { get; set; } = true;
        /// <summary>Sub-sector times accumulated during this lap.</summary>
        public List<double> SectorTimes { get; set; } = new List<double>();
        /// <summary>Current sub-sector number within this lap.</summary>
        public int CurrentSector { get; set; }
        /// <summary>LapDistPct from the previous sample (for boundary detection).</summary>
        public double LastLapDistPct { get; set; }
        /// <summary>SessionTime from the previous sample (for boundary detection).</summary>
        public double LastSessionTime { get; set; }
    }
}
