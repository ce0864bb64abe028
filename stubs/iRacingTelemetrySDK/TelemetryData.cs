// Stand-in for the type that the SVappsLAB.iRacingTelemetrySDK generator makes from the variables
// named on TelemetryClientWrapper: one member per variable, typed as the .ibt file records it.
namespace SVappsLAB.iRacingTelemetrySDK
{
    public enum TrackLocation
    {
        NotInWorld = -1, OffTrack = 0, InPitStall = 1, AproachingPits = 2, OnTrack = 3
    }

    public enum TrackWetness
    {
        Unknown = 0, Dry = 1, MostlyDry = 2, VeryLightlyWet = 3, LightlyWet = 4, ModeratelyWet = 5, VeryWet = 6, ExtremelyWet = 7
    }

    public class TelemetryData
    {
        public double SessionTime, SessionTimeRemain, Lat, Lon;
        public int Gear, Lap, LapCompleted, PlayerCarMyIncidentCount;
        public TrackLocation PlayerTrackSurface;
        public TrackWetness TrackWetness;
        public int EngineWarnings, SessionFlags;
        public bool IsOnTrack, IsOnTrackCar, OnPitRoad;
        public float Speed, RPM, Throttle, Brake, Clutch, SteeringWheelAngle;
        public float LatAccel, LongAccel, VertAccel, YawRate, PitchRate, RollRate, VelocityX, VelocityY, VelocityZ;
        public float Alt, LapDistPct;
        public float LFtempL, LFtempM, LFtempR, RFtempL, RFtempM, RFtempR, LRtempL, LRtempM, LRtempR, RRtempL, RRtempM, RRtempR;
        public float LFwearL, LFwearM, LFwearR, RFwearL, RFwearM, RFwearR, LRwearL, LRwearM, LRwearR, RRwearL, RRwearM, RRwearR;
        public float LFpressure, RFpressure, LRpressure, RRpressure;
        public float FuelLevel, FuelUsePerHour, OilTemp, OilPress, WaterTemp, Voltage, ManifoldPress;
        public float LapCurrentLapTime, LapLastLapTime, LapBestLapTime, LapDeltaToBestLap, LapDeltaToOptimalLap;
        public float TrackTemp, AirTemp, AirPressure, AirDensity, WindVel, WindDir, RelativeHumidity, Precipitation;
        public float dcBrakeBias, SessionTimeOfDay;
    }
}
