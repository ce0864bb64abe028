/*
 * Defines the JSON shape of one recorded driving session: TelemetrySessionData holds session-wide
 * identifiers, weather, track and car details, and owns a list of LapData summaries, a list of
 * SampleData readings and optional SectorSplitPoint entries. Each property maps to a snake_case
 * key through Newtonsoft's JsonProperty, so C# names can change freely but the key strings are the
 * contract with whatever reads the JSON. The types only hold data; nothing here computes,
 * validates or links laps to samples, so keeping LapNumber consistent between the two lists is up
 * to the code that fills them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BralaRex.Models
{
    /// <summary>
    /// Root object of a session payload. Most optional readings are nullable so that a missing
    /// value can be written as null instead of a misleading zero; with Newtonsoft's default
    /// settings those null properties are still emitted unless the serializer is told to ignore
    /// nulls.
    /// </summary>
    public class TelemetrySessionData
    {
        /// <summary>
        /// Non-nullable id, like the car and driver ids below: an unset value serializes as 0, so a
        /// zero here cannot be told apart from a missing id.
        /// </summary>
        [JsonProperty("iracing_track_id")]
        public int IracingTrackId { get; set; }

        [JsonProperty("iracing_car_id")]
        public int IracingCarId { get; set; }

        /// <summary>
        /// Nullable long, unlike the int ids, so a session without this id writes null rather than
        /// 0.
        /// </summary>
        [JsonProperty("iracing_subsession_id")]
        public long? IracingSubsessionId { get; set; }

        [JsonProperty("iracing_driver_id")]
        public int IracingDriverId { get; set; }

        [JsonProperty("iracing_driver_name")]
        public string IracingDriverName { get; set; }

        [JsonProperty("iracing_session_id")]
        public long? IracingSessionId { get; set; }

        /// <summary>
        /// Non-nullable, so if never assigned it serializes as DateTime.MinValue. Newtonsoft's
        /// default round-trip handling writes a Z suffix for Utc kind, an offset for Local and
        /// neither for Unspecified, so the DateTimeKind of the assigned value decides how the
        /// timestamp reads.
        /// </summary>
        [JsonProperty("started_at")]
        public System.DateTime StartedAt { get; set; }

        [JsonProperty("ended_at")]
        public System.DateTime? EndedAt { get; set; }

        [JsonProperty("recorded_at")]
        public System.DateTime? RecordedAt { get; set; }

        [JsonProperty("weather_type")]
        public string WeatherType { get; set; }

        [JsonProperty("track_temp_start")]
        public double? TrackTempStart { get; set; }

        [JsonProperty("air_temp_start")]
        public double? AirTempStart { get; set; }

        /// <summary>
        /// WindSpeed and WindSpeedKmh are independent properties; nothing in this type converts one
        /// into the other, so each must be filled separately if both are wanted.
        /// </summary>
        [JsonProperty("wind_speed")]
        public double? WindSpeed { get; set; }

        [JsonProperty("wind_direction")]
        public double? WindDirection { get; set; }

        [JsonProperty("humidity")]
        public int? Humidity { get; set; }

        [JsonProperty("track_skies")]
        public string TrackSkies { get; set; }

        [JsonProperty("track_surface_temp_crew")]
        public double? TrackSurfaceTempCrew { get; set; }

        [JsonProperty("air_pressure")]
        public double? AirPressure { get; set; }

        [JsonProperty("air_density")]
        public double? AirDensity { get; set; }

        [JsonProperty("wind_speed_kmh")]
        public double? WindSpeedKmh { get; set; }

        [JsonProperty("fog_level")]
        public int? FogLevel { get; set; }

        /// <summary>
        /// Typed int here but double under the same key in LapData and SampleData, so the
        /// precipitation key carries different numeric shapes at session, lap and sample level.
        /// </summary>
        [JsonProperty("precipitation")]
        public int? Precipitation { get; set; }

        [JsonProperty("time_of_day")]
        public string TimeOfDay { get; set; }

        [JsonProperty("session_date")]
        public System.DateTime? SessionDate { get; set; }

        [JsonProperty("is_fixed_setup")]
        public bool IsFixedSetup { get; set; }

        /// <summary>
        /// Free-form map: each value is written by its runtime type, and when read back with
        /// Newtonsoft nested objects and arrays arrive as JObject and JArray and whole numbers as
        /// long, so consumers must not cast values to the types originally stored.
        /// </summary>
        [JsonProperty("setup_data")]
        public Dictionary<string, object> SetupData { get; set; }

        [JsonProperty("session_info")]
        public Dictionary<string, object> SessionInfo { get; set; }

        /// <summary>
        /// Defaults to an empty string, so an object that never assigns it writes an empty string
        /// rather than null; a JSON null on deserialization still overwrites this default.
        /// </summary>
        [JsonProperty("ibt_file_hash")]
        public string IbtFileHash { get; set; } = string.Empty;

        /// <summary>
        /// Null unless assigned, unlike Laps and Samples. Nothing here orders entries by SectorNum
        /// or checks their SectorStartPct values.
        /// </summary>
        [JsonProperty("sector_split_points")]
        public List<SectorSplitPoint> SectorSplitPoints { get; set; }

        [JsonProperty("track_name")]
        public string TrackName { get; set; }

        [JsonProperty("track_config")]
        public string TrackConfig { get; set; }

        [JsonProperty("track_length_km")]
        public double? TrackLengthKm { get; set; }

        /// <summary>
        /// TrackCorners and TrackNumTurns are separate keys with no link between them in this type;
        /// filling one does not fill the other.
        /// </summary>
        [JsonProperty("track_corners")]
        public int? TrackCorners { get; set; }

        [JsonProperty("track_category")]
        public string TrackCategory { get; set; }

        [JsonProperty("track_country")]
        public string TrackCountry { get; set; }

        [JsonProperty("track_altitude")]
        public double? TrackAltitude { get; set; }

        [JsonProperty("track_latitude")]
        public double? TrackLatitude { get; set; }

        [JsonProperty("track_longitude")]
        public double? TrackLongitude { get; set; }

        [JsonProperty("track_north_offset")]
        public double? TrackNorthOffset { get; set; }

        [JsonProperty("track_num_turns")]
        public int? TrackNumTurns { get; set; }

        [JsonProperty("car_name")]
        public string CarName { get; set; }

        [JsonProperty("car_class")]
        public string CarClass { get; set; }

        [JsonProperty("car_category")]
        public string CarCategory { get; set; }

        /// <summary>
        /// Empty by default, so the key is present as a string even when no identifier was
        /// assigned.
        /// </summary>
        [JsonProperty("session_identifier")]
        public string SessionIdentifier { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to "practice", so a session whose type is never set is reported as practice; a
        /// payload that omits the key keeps this default, while an explicit JSON null replaces it.
        /// </summary>
        [JsonProperty("session_type")]
        public string SessionType { get; set; } = "practice";

        /// <summary>
        /// Starts as an empty list so callers can Add laps without a null check; with Newtonsoft's
        /// default object creation handling, deserializing into an existing instance adds to this
        /// list instead of replacing it.
        /// </summary>
        [JsonProperty("laps")]
        public List<LapData> Laps { get; set; } = new List<LapData>();

        [JsonProperty("samples")]
        public List<SampleData> Samples { get; set; } = new List<SampleData>();
    }

    /// <summary>
    /// Marks where a sector begins, as a sector number paired with a start position. Both members
    /// are non-nullable, so an unassigned entry serializes as sector 0 starting at 0.
    /// </summary>
    public class SectorSplitPoint
    {
        [JsonProperty("sector_num")]
        public int SectorNum { get; set; }

        [JsonProperty("sector_start_pct")]
        public double SectorStartPct { get; set; }
    }

    /// <summary>
    /// Per-lap summary. Sector times occupy seven fixed properties, so a lap split into more than
    /// seven sectors has no slot for the extra times in this shape.
    /// </summary>
    public class LapData
    {
        [JsonProperty("lap_number")]
        public int LapNumber { get; set; }

        [JsonProperty("lap_time")]
        public double? LapTime { get; set; }

        /// <summary>
        /// Left null when unassigned: for a lap with three sector times, Sector4Time to Sector7Time
        /// stay null and are written as null.
        /// </summary>
        [JsonProperty("sector_1_time")]
        public double? Sector1Time { get; set; }

        [JsonProperty("sector_2_time")]
        public double? Sector2Time { get; set; }

        [JsonProperty("sector_3_time")]
        public double? Sector3Time { get; set; }

        [JsonProperty("sector_4_time")]
        public double? Sector4Time { get; set; }

        [JsonProperty("sector_5_time")]
        public double? Sector5Time { get; set; }

        [JsonProperty("sector_6_time")]
        public double? Sector6Time { get; set; }

        [JsonProperty("sector_7_time")]
        public double? Sector7Time { get; set; }

        /// <summary>
        /// The explicit 0 matches the int default, so a lap with no recorded incidents serializes
        /// as 0, never null.
        /// </summary>
        [JsonProperty("incident_count")]
        public int IncidentCount { get; set; } = 0;

        [JsonProperty("fuel_start")]
        public double? FuelStart { get; set; }

        [JsonProperty("fuel_end")]
        public double? FuelEnd { get; set; }

        [JsonProperty("avg_speed")]
        public double? AvgSpeed { get; set; }

        [JsonProperty("max_speed")]
        public double? MaxSpeed { get; set; }

        [JsonProperty("avg_rpm")]
        public int? AvgRpm { get; set; }

        [JsonProperty("max_rpm")]
        public int? MaxRpm { get; set; }

        /// <summary>
        /// Null unless assigned. The wheel keys are plain strings not fixed by this type, so
        /// producer and consumer must agree on the key names used across all four tire
        /// dictionaries.
        /// </summary>
        [JsonProperty("tire_temps_start")]
        public Dictionary<string, double> TireTempsStart { get; set; }

        [JsonProperty("tire_temps_end")]
        public Dictionary<string, double> TireTempsEnd { get; set; }

        [JsonProperty("tire_wear_start")]
        public Dictionary<string, double> TireWearStart { get; set; }

        [JsonProperty("tire_wear_end")]
        public Dictionary<string, double> TireWearEnd { get; set; }

        [JsonProperty("avg_air_temp")]
        public double? AvgAirTemp { get; set; }

        [JsonProperty("avg_track_temp")]
        public double? AvgTrackTemp { get; set; }

        [JsonProperty("avg_air_pressure")]
        public double? AvgAirPressure { get; set; }

        [JsonProperty("avg_air_density")]
        public double? AvgAirDensity { get; set; }

        [JsonProperty("track_wetness")]
        public int? TrackWetness { get; set; }

        /// <summary>
        /// Double here, while the session-level precipitation key is an int.
        /// </summary>
        [JsonProperty("precipitation")]
        public double? Precipitation { get; set; }

        /// <summary>
        /// Defaults to true, so a lap counts as valid unless something sets it false; a payload
        /// that omits the key also reads back as valid.
        /// </summary>
        [JsonProperty("valid")]
        public bool Valid { get; set; } = true;
    }

    /// <summary>
    /// One telemetry reading at an instant. Only Time and LapNumber are non-nullable; every other
    /// channel can be null, so a sample may carry just the channels that were available.
    /// </summary>
    public class SampleData
    {
        [JsonProperty("time")]
        public System.DateTime Time { get; set; }

        /// <summary>
        /// Ties the sample to a lap by number only; nothing here checks that a LapData entry with
        /// this number exists.
        /// </summary>
        [JsonProperty("lap_number")]
        public int LapNumber { get; set; }

        [JsonProperty("speed")]
        public double? Speed { get; set; }

        [JsonProperty("rpm")]
        public int? Rpm { get; set; }

        [JsonProperty("gear")]
        public int? Gear { get; set; }

        [JsonProperty("throttle")]
        public double? Throttle { get; set; }

        [JsonProperty("brake")]
        public double? Brake { get; set; }

        [JsonProperty("clutch")]
        public double? Clutch { get; set; }

        [JsonProperty("steering_wheel_angle")]
        public double? SteeringWheelAngle { get; set; }

        [JsonProperty("lat_accel")]
        public double? LatAccel { get; set; }

        [JsonProperty("long_accel")]
        public double? LongAccel { get; set; }

        [JsonProperty("vert_accel")]
        public double? VertAccel { get; set; }

        [JsonProperty("yaw_rate")]
        public double? YawRate { get; set; }

        [JsonProperty("pitch_rate")]
        public double? PitchRate { get; set; }

        [JsonProperty("roll_rate")]
        public double? RollRate { get; set; }

        [JsonProperty("velocity_x")]
        public double? VelocityX { get; set; }

        [JsonProperty("velocity_y")]
        public double? VelocityY { get; set; }

        /// <summary>
        /// Per-wheel readings are flat properties with lf, rf, lr and rr suffixes, whereas LapData
        /// keeps its start and end tire values in dictionaries.
        /// </summary>
        [JsonProperty("tire_temp_lf_surface")]
        public double? TireTempLfSurface { get; set; }

        [JsonProperty("tire_temp_rf_surface")]
        public double? TireTempRfSurface { get; set; }

        [JsonProperty("tire_temp_lr_surface")]
        public double? TireTempLrSurface { get; set; }

        [JsonProperty("tire_temp_rr_surface")]
        public double? TireTempRrSurface { get; set; }

        [JsonProperty("tire_temp_lf_inner")]
        public double? TireTempLfInner { get; set; }

        [JsonProperty("tire_temp_rf_inner")]
        public double? TireTempRfInner { get; set; }

        [JsonProperty("tire_temp_lr_inner")]
        public double? TireTempLrInner { get; set; }

        [JsonProperty("tire_temp_rr_inner")]
        public double? TireTempRrInner { get; set; }

        [JsonProperty("tire_wear_lf")]
        public double? TireWearLf { get; set; }

        [JsonProperty("tire_wear_rf")]
        public double? TireWearRf { get; set; }

        [JsonProperty("tire_wear_lr")]
        public double? TireWearLr { get; set; }

        [JsonProperty("tire_wear_rr")]
        public double? TireWearRr { get; set; }

        [JsonProperty("tire_pressure_lf")]
        public double? TirePressureLf { get; set; }

        [JsonProperty("tire_pressure_rf")]
        public double? TirePressureRf { get; set; }

        [JsonProperty("tire_pressure_lr")]
        public double? TirePressureLr { get; set; }

        [JsonProperty("tire_pressure_rr")]
        public double? TirePressureRr { get; set; }

        [JsonProperty("fuel_level")]
        public double? FuelLevel { get; set; }

        [JsonProperty("fuel_use_per_hour")]
        public double? FuelUsePerHour { get; set; }

        [JsonProperty("oil_temp")]
        public double? OilTemp { get; set; }

        [JsonProperty("oil_pressure")]
        public double? OilPressure { get; set; }

        [JsonProperty("water_temp")]
        public double? WaterTemp { get; set; }

        [JsonProperty("engine_warnings")]
        public int? EngineWarnings { get; set; }

        [JsonProperty("voltage")]
        public double? Voltage { get; set; }

        [JsonProperty("manifold_pressure")]
        public double? ManifoldPressure { get; set; }

        [JsonProperty("lap_dist_pct")]
        public double? LapDistPct { get; set; }

        [JsonProperty("lap_current_lap_time")]
        public double? LapCurrentLapTime { get; set; }

        [JsonProperty("lap_last_lap_time")]
        public double? LapLastLapTime { get; set; }

        [JsonProperty("lap_best_lap_time")]
        public double? LapBestLapTime { get; set; }

        [JsonProperty("lap_delta_to_best_lap")]
        public double? LapDeltaToBestLap { get; set; }

        [JsonProperty("lap_delta_to_optimal_lap")]
        public double? LapDeltaToOptimalLap { get; set; }

        [JsonProperty("session_time")]
        public double? SessionTime { get; set; }

        [JsonProperty("session_time_remain")]
        public double? SessionTimeRemain { get; set; }

        [JsonProperty("player_track_surface")]
        public string PlayerTrackSurface { get; set; }

        [JsonProperty("track_temp")]
        public double? TrackTemp { get; set; }

        [JsonProperty("air_temp")]
        public double? AirTemp { get; set; }

        [JsonProperty("air_pressure")]
        public double? AirPressure { get; set; }

        [JsonProperty("air_density")]
        public double? AirDensity { get; set; }

        [JsonProperty("track_wetness")]
        public int? TrackWetness { get; set; }

        [JsonProperty("precipitation")]
        public double? Precipitation { get; set; }

        [JsonProperty("front_ride_height")]
        public double? FrontRideHeight { get; set; }

        [JsonProperty("rear_ride_height")]
        public double? RearRideHeight { get; set; }

        [JsonProperty("aero_balance")]
        public double? AeroBalance { get; set; }

        [JsonProperty("downforce_front")]
        public double? DownforceFront { get; set; }

        [JsonProperty("downforce_rear")]
        public double? DownforceRear { get; set; }

        [JsonProperty("brake_bias")]
        public double? BrakeBias { get; set; }

        [JsonProperty("diff_entry")]
        public double? DiffEntry { get; set; }

        [JsonProperty("diff_exit")]
        public double? DiffExit { get; set; }

        [JsonProperty("session_flags")]
        public int? SessionFlags { get; set; }

        /// <summary>
        /// Nullable bool, so null (not known) stays distinct from false (known to be off pit road).
        /// </summary>
        [JsonProperty("on_pit_road")]
        public bool? OnPitRoad { get; set; }

        [JsonProperty("car_idx_lap")]
        public int? CarIdxLap { get; set; }

        /// <summary>
        /// Catch-all map for extra channels; it round-trips like SetupData, with nested values
        /// coming back as JObject or JArray and whole numbers as long.
        /// </summary>
        [JsonProperty("additional_data")]
        public Dictionary<string, object> AdditionalData { get; set; }
    }
}
