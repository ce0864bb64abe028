using Microsoft.Extensions.Logging;
using SVappsLAB.iRacingTelemetrySDK;
using System.IO;
using BralaRex.Models;

namespace BralaRex.Services;

/// <summary>
/// Parses iRacing IBT telemetry files and converts them to session data
/// </summary>
public class TelemetryParser
{
    // Shared by all parsers: the console provider runs a worker thread that lives as long as its factory.
    private static readonly ILoggerFactory _loggerFactory =
        LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Warning).AddConsole());
    private readonly ILogger _logger;
    /// <summary>
    /// Starts at -1 so the first positive LapLastLapTime always counts as a change.
    /// </summary>
    private double _lastSeenLapTime = -1;
    
    public TelemetryParser()
    {
        _logger = _loggerFactory.CreateLogger<TelemetryParser>();
    }

    /// <summary>
    /// Parse an IBT file and extract all telemetry data
    /// </summary>
    public async Task<TelemetrySessionData> ParseIbtFileAsync(
        string filePath, 
        IProgress<ParseProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"IBT file not found: {filePath}");
        }

        progress?.Report(new ParseProgress { Stage = "Initializing", Percent = 0 });

        // Calculate MD5 hash
        string ibtFileHash = CalculateMD5(filePath);

        progress?.Report(new ParseProgress { Stage = "Opening IBT file", Percent = 5 });

        // Initialize session data
        var sessionData = new TelemetrySessionData
        {
            IbtFileHash = ibtFileHash,
            Laps = new List<LapData>(),
            Samples = new List<SampleData>()
        };

        // Use SDK's IBT support - pass the file path directly
        // The SDK reads and replays the IBT file at the correct rate
        var ibtOptions = new IBTOptions(filePath, int.MaxValue);
        // Created outside the try, so the finally block only runs once a client exists.
        var client = TelemetryClient<TelemetryData>.Create(_logger, ibtOptions);

        try
        {
            progress?.Report(new ParseProgress { Stage = "Reading session info", Percent = 10 });

            int sampleCount = 0;
            int lastReportedProgress = 10; // Track last progress reported
            int currentLap = 0;
            var lapStats = new Dictionary<int, LapStatistics>();
            var samplesBuffer = new List<SampleData>(10000); // Buffer samples before adding to session data
            string sessionInfoYaml = string.Empty;
            
            // Subscribe to session info updates (raw text)
            client.OnRawSessionInfoUpdate += (sender, yaml) =>
            {
                // Only the first non-empty session info is parsed. Later updates are ignored.
                if (string.IsNullOrEmpty(sessionInfoYaml))
                {
                    sessionInfoYaml = yaml;
                    // This call sets SectorSplitPoints. Samples that arrive before the session
                    // info get no sector timing.
                    ParseSessionInfo(sessionData, yaml);
                    progress?.Report(new ParseProgress { Stage = "Session info parsed", Percent = 15 });
                }
            };

            // Track connection state
            client.OnConnectStateChanged += (sender, args) =>
            {
                if (args.State == ConnectState.Connected)
                {
                    progress?.Report(new ParseProgress { Stage = "Processing telemetry data", Percent = 20 });
                }
            };

            // Subscribe to telemetry updates
            client.OnTelemetryUpdate += (sender, telemetryData) =>
            {
                // Cancelled samples are dropped here. Monitor receives the same token.
                if (cancellationToken.IsCancellationRequested)
                    return;

                // Samples with Lap <= 0 are still counted here, but they are dropped below with no
                // sample and no lap statistics.
                sampleCount++;
                
                // Get current lap number
                currentLap = telemetryData.Lap;
                
                // Skip samples with invalid lap number
                if (currentLap <= 0)
                    return;
                
                // Detect when LapLastLapTime changes (new lap just completed)
                // When the field changes, the previous lap just finished, so add that lap's time
                if (telemetryData.LapLastLapTime > 0 && currentLap > 1)
                {
                    // The lap time is recorded only when the value differs from the last one seen.
                    // BestLapTime receives LapLastLapTime, not the session best.
                    if (telemetryData.LapLastLapTime != _lastSeenLapTime)
                    {
                        // The LapLastLapTime changed, so we just completed a new lap
                        // Update the previous lap (currentLap - 1) with this time
                        int completedLapNumber = currentLap - 1;
                        // If the previous lap has no statistics, nothing is recorded for it and
                        // _lastSeenLapTime keeps its old value.
                        if (lapStats.ContainsKey(completedLapNumber))
                        {
                            lapStats[completedLapNumber].BestLapTime = telemetryData.LapLastLapTime;
                            _lastSeenLapTime = telemetryData.LapLastLapTime;
                        }
                    }
                }
                
                // Initialize lap statistics for new laps (first seen in this data)
                if (!lapStats.ContainsKey(currentLap))
                {
                    // The incident count and sector start come from the lap's first sample.
                    // IncidentCountEnd is overwritten on every sample.
                    lapStats[currentLap] = new LapStatistics
                    {
                        LapNumber = currentLap,
                        IncidentCountStart = telemetryData.PlayerCarMyIncidentCount,
                        SectorStartTime = telemetryData.SessionTime,
                        CurrentSector = 0
                    };
                    
                    // Report progress for new lap
                    // Progress from 20% to 80% based on lap number (estimate ~30-40 laps per session)
                    int lapProgress = Math.Min(80, 20 + (currentLap * 2));
                    // Example: lap 1 gives 22, lap 10 gives 40, and lap 30 onward is capped at 80.
                    // A value is reported only when it is higher than the last one.
                    if (lapProgress > lastReportedProgress)
                    {
                        lastReportedProgress = lapProgress;
                        progress?.Report(new ParseProgress 
                        { 
                            Stage = $"Processing lap {currentLap}", 
                            Percent = lapProgress 
                        });
                    }
                }

                // Update incident count end
                lapStats[currentLap].IncidentCountEnd = telemetryData.PlayerCarMyIncidentCount;

                // Create sample data
                var sample = CreateSampleData(telemetryData, currentLap);
                samplesBuffer.Add(sample);

                // Check for sector crossing (if sector splits are available)
                if (sessionData.SectorSplitPoints != null && sessionData.SectorSplitPoints.Any())
                {
                    // CurrentSector and the last position live in each lap's own statistics, so
                    // sector tracking restarts at sector 0 on every new lap.
                    CalculateSectorTimes(lapStats[currentLap], telemetryData.LapDistPct, telemetryData.SessionTime, sessionData.SectorSplitPoints);
                }

                // Update lap statistics (fuel, temps, etc.)
                UpdateLapStatistics(lapStats[currentLap], telemetryData);

                // Batch add samples periodically to avoid memory issues
                if (samplesBuffer.Count >= 5000)
                {
                    // The buffer is flushed every 5000 samples. Appending keeps the original
                    // sample order.
                    sessionData.Samples.AddRange(samplesBuffer);
                    samplesBuffer.Clear();
                }
            };

            client.OnError += (sender, args) =>
            {
                _logger.LogError(args.Exception, "Telemetry error occurred");
            };

            progress?.Report(new ParseProgress { Stage = "Monitoring telemetry stream", Percent = 25 });

            // Monitor the stream - this will read through the IBT file
            // The SDK will detect EOF when the file is complete and exit gracefully
            await client.Monitor(cancellationToken);

            // Add any remaining samples in buffer
            if (samplesBuffer.Any())
            {
                sessionData.Samples.AddRange(samplesBuffer);
            }

            progress?.Report(new ParseProgress { Stage = "Creating lap summaries", Percent = 85 });

            // Convert lap statistics to lap data
            foreach (var kvp in lapStats.OrderBy(l => l.Key))
            {
                // Only laps that got a time become summaries. The lap still in progress when the
                // file ends has none.
                if (kvp.Value.BestLapTime.HasValue && kvp.Value.BestLapTime.Value > 0)
                {
                    // Runs before sample times are rewritten below, so CreateLapData sorts by the
                    // placeholder times from CreateSampleData. Each call filters and sorts the
                    // whole sample list.
                    var lapData = CreateLapData(kvp.Value, sessionData.Samples);
                    sessionData.Laps.Add(lapData);
                }
            }

            // Calculate UTC times from session time offsets to preserve timezone information
            // SessionTime is in seconds from session start, so we can calculate UTC times
            if (sessionData.Samples.Any())
            {
                // Use the session date as a reference
                // or use current UTC date as fallback
                var referenceDate = sessionData.SessionDate ?? DateTime.UtcNow.Date;
                
                // Create a base UTC time (use reference date at noon UTC as reference point)
                // This gives us a stable reference point for calculating UTC timestamps
                var baseUtcTime = referenceDate.Date.AddHours(12); // Noon UTC as base
                
                // Calculate sample UTC times from session time
                var firstSessionTime = sessionData.Samples.First().SessionTime ?? 0;
                // Samples are appended in arrival order, so First and Last are the earliest and
                // latest received.
                var lastSessionTime = sessionData.Samples.Last().SessionTime ?? 0;
                
                sessionData.StartedAt = baseUtcTime.AddSeconds(firstSessionTime);
                sessionData.EndedAt = baseUtcTime.AddSeconds(lastSessionTime);
                
                // Update sample times to be UTC-based (preserving timezone context)
                foreach (var sample in sessionData.Samples)
                {
                    // Replaces the placeholder time. Example: a date of 12 May and SessionTime
                    // 3725.5 gives 12 May 13:02:05.5.
                    sample.Time = baseUtcTime.AddMilliseconds((sample.SessionTime ?? 0) * 1000.0);
                }
                
                // Ensure EndedAt is after StartedAt
                if (sessionData.EndedAt.HasValue && sessionData.EndedAt.Value <= sessionData.StartedAt)
                {
                    // Add minimum session duration (e.g., 1 minute) if calculation failed
                    var duration = Math.Max(lastSessionTime - firstSessionTime, 60.0);
                    sessionData.EndedAt = sessionData.StartedAt.AddSeconds(duration);
                }
            }

            // Set recorded at time (use file modification time or current time)
            try
            {
                // Uses the file's last-write time in UTC. If that call throws, the current time is
                // used.
                sessionData.RecordedAt = File.GetLastWriteTimeUtc(filePath);
            }
            catch
            {
                sessionData.RecordedAt = DateTime.UtcNow;
            }

            progress?.Report(new ParseProgress { Stage = "Complete", Percent = 100 });

            return sessionData;
        }
        finally
        {
            // Dispose of client if supported
            (client as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Parse session info YAML to extract session metadata
    /// </summary>
    private void ParseSessionInfo(TelemetrySessionData sessionData, string sessionInfoYaml)
    {
        var lines = sessionInfoYaml.Split('\n');
        
        // Track ride height data for all corners
        double? rideHeightLF = null;
        double? rideHeightRF = null;
        double? rideHeightLR = null;
        double? rideHeightRR = null;
        // Never reset, so every RideHeight line counts toward the most recent corner header seen
        // anywhere above it.
        string? currentCorner = null; // Track which corner we're currently parsing (LF, RF, LR, RR)
        
        // Track sector split points
        var sectorSplitPoints = new List<SectorSplitPoint>();
        bool inSectorsSection = false;
        
        // Track driver info to get the player driver
        // Store driver info temporarily until we identify the correct driver
        // Multiple fields per driver may span multiple lines, so we need to track them all
        int? expectedDriverCarIdx = null;
        bool inDriversLoop = false;
        int? currentLoopCarIdx = null;
        string? tempDriverName = null;
        int? tempDriverId = null;
        string? tempCarName = null;
        string? tempCarClass = null;
        int? tempCarId = null;
        bool carNameSet = false;
        bool carClassSet = false;
        bool carIdSet = false;
        
        // Track session number to only parse current session
        int? currentSessionNum = null;
        int? driverSessionNum = null;
        
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            
            // Extract DriverCarIdx to know which driver is the player
            if (trimmed.StartsWith("DriverCarIdx:"))
            {
                // Lines are handled in one pass, so this must come before the Drivers entries.
                // Otherwise no entry matches the player, and car fields come only from the chain
                // below.
                expectedDriverCarIdx = ExtractInt(trimmed);
            }
            
            // Track which corner we're parsing (for RideHeight under CornerWeight)
            if (trimmed.StartsWith("LeftFront:"))
                currentCorner = "LF";
            else if (trimmed.StartsWith("RightFront:"))
                currentCorner = "RF";
            else if (trimmed.StartsWith("LeftRear:"))
                currentCorner = "LR";
            else if (trimmed.StartsWith("RightRear:"))
                currentCorner = "RR";
            
            // Track SplitTimeInfo section to find sector boundaries
            if (trimmed.StartsWith("SplitTimeInfo:"))
            {
                inSectorsSection = false;
            }
            else if (trimmed.StartsWith("Sectors:"))
            {
                inSectorsSection = true;
            }
            
            // Track Drivers loop section
            if (trimmed.StartsWith("Drivers:"))
            {
                inDriversLoop = true;
            }
            
            // Parse Drivers loop to find the player driver info
            if (inDriversLoop)
            {
                // Detect start of a new driver entry
                if (trimmed.StartsWith("- CarIdx:"))
                {
                    currentLoopCarIdx = ExtractInt(trimmed);
                    // Reset temp values for new driver entry
                    tempDriverName = null;
                    // Cleared on every new entry so one driver's values never carry into the next
                    // driver.
                    tempDriverId = null;
                    tempCarName = null;
                    tempCarClass = null;
                    tempCarId = null;
                }
                else if (trimmed.StartsWith("UserName:") && currentLoopCarIdx.HasValue)
                {
                    tempDriverName = ExtractString(trimmed);
                }
                else if (trimmed.StartsWith("CarScreenName:") && currentLoopCarIdx.HasValue)
                {
                    tempCarName = ExtractString(trimmed);
                    // If this is the player driver, set it immediately (more reliable than waiting)
                    if (expectedDriverCarIdx.HasValue && currentLoopCarIdx == expectedDriverCarIdx)
                    {
                        sessionData.CarName = tempCarName;
                        carNameSet = true;
                    }
                }
                else if (trimmed.StartsWith("CarClassShortName:") && currentLoopCarIdx.HasValue)
                {
                    tempCarClass = ExtractString(trimmed);
                    // If this is the player driver, set it immediately (more reliable than waiting)
                    if (expectedDriverCarIdx.HasValue && currentLoopCarIdx == expectedDriverCarIdx)
                    {
                        sessionData.CarClass = tempCarClass;
                        carClassSet = true;
                    }
                }
                else if (trimmed.StartsWith("CarID:") && currentLoopCarIdx.HasValue)
                {
                    tempCarId = ExtractInt(trimmed);
                    // If this is the player driver, set it immediately (more reliable than waiting)
                    if (expectedDriverCarIdx.HasValue && currentLoopCarIdx == expectedDriverCarIdx)
                    {
                        sessionData.IracingCarId = tempCarId ?? 0;
                        carIdSet = true;
                    }
                }
                else if (trimmed.StartsWith("UserID:") && currentLoopCarIdx.HasValue)
                {
                    tempDriverId = ExtractInt(trimmed);
                    // If this is the player driver, set them immediately
                    if (expectedDriverCarIdx.HasValue && currentLoopCarIdx == expectedDriverCarIdx)
                    {
                        // The name is taken from tempDriverName at this point, so UserName must
                        // come before UserID in the entry. If it does not, the name stays null and
                        // the fallback below replaces it.
                        sessionData.IracingDriverId = tempDriverId ?? 0;
                        sessionData.IracingDriverName = tempDriverName;
                        // CarName, CarClass, and CarID are set when CarScreenName, CarClassShortName, and CarID are parsed
                    }
                }
                // NOTE: CarScreenName, CarClassShortName, and CarID are parsed immediately
                // when the player driver is identified (see handlers above)
                
                // A root-level line (no indentation) ends the Drivers loop
                if (line.Length > 0 && !line.StartsWith(" ") && !line.StartsWith("\t") && !trimmed.StartsWith("Drivers:"))
                {
                    // This check runs after this line's own handlers, so the root-level line that
                    // ends the loop is still handled by the session-level chain below.
                    inDriversLoop = false;
                }
            }
            
            // Parse RideHeight values under CornerWeight loop (in meters)
            // Track all four corners: LF, RF, LR, RR
            if (trimmed.StartsWith("RideHeight:"))
            {
                var value = ExtractDouble(trimmed);
                if (value.HasValue && currentCorner != null)
                {
                    switch (currentCorner)
                    {
                        case "LF":
                            rideHeightLF = value.Value;
                            break;
                        case "RF":
                            rideHeightRF = value.Value;
                            break;
                        case "LR":
                            rideHeightLR = value.Value;
                            break;
                        case "RR":
                            rideHeightRR = value.Value;
                            break;
                    }
                }
            }
            
            // Parse sector split points from Sectors loop
            if (inSectorsSection)
            {
                // Detect start of a new sector entry
                if (trimmed.StartsWith("- SectorNum:"))
                {
                    int sectorNum = ExtractInt(trimmed);
                    sectorSplitPoints.Add(new SectorSplitPoint { SectorNum = sectorNum });
                }
                else if (trimmed.StartsWith("SectorStartPct:"))
                {
                    var pct = ExtractDouble(trimmed);
                    // A SectorStartPct seen before any "- SectorNum:" entry is dropped.
                    if (pct.HasValue && sectorSplitPoints.Any())
                    {
                        // Update the last added sector split point
                        sectorSplitPoints.Last().SectorStartPct = pct.Value;
                    }
                }
            }
            
            // End of Sectors section
            if (inSectorsSection && line.Length > 0 && !line.StartsWith(" ") && !line.StartsWith("\t") && 
                !trimmed.StartsWith("Sectors:") && !trimmed.StartsWith("-"))
            {
                // Lines starting with "-" are excluded, so root-level list items stay inside the
                // Sectors section.
                inSectorsSection = false;
            }
            
            // Session-level fields (outside Drivers loop)
            if (trimmed.StartsWith("SessionID:"))
            {
                sessionData.IracingSessionId = ExtractLong(trimmed);
            }
            else if (trimmed.StartsWith("CurrentSessionNum:"))
            {
                currentSessionNum = ExtractInt(trimmed);
            }
            else if (trimmed.StartsWith("- SessionNum:"))
            {
                // We're inside a Sessions loop entry - track the SessionNum
                driverSessionNum = ExtractInt(trimmed);
            }
            else if (trimmed.StartsWith("SubSessionID:"))
            {
                sessionData.IracingSubsessionId = ExtractLong(trimmed);
            }
            else if (trimmed.StartsWith("TrackID:"))
            {
                sessionData.IracingTrackId = ExtractInt(trimmed);
            }
            else if (trimmed.StartsWith("TrackDisplayName:"))
            {
                sessionData.TrackName = ExtractString(trimmed);
            }
            else if (trimmed.StartsWith("TrackConfigName:"))
            {
                sessionData.TrackConfig = ExtractString(trimmed);
            }
            else if (trimmed.StartsWith("TrackLength:"))
            {
                sessionData.TrackLengthKm = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackType:"))
            {
                sessionData.TrackCategory = ExtractString(trimmed);
            }
            else if (trimmed.StartsWith("TrackCountry:"))
            {
                sessionData.TrackCountry = ExtractString(trimmed);
            }
            else if (trimmed.StartsWith("TrackAltitude:"))
            {
                sessionData.TrackAltitude = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackLatitude:"))
            {
                sessionData.TrackLatitude = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackLongitude:"))
            {
                sessionData.TrackLongitude = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackNorthOffset:"))
            {
                sessionData.TrackNorthOffset = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackNumTurns:"))
            {
                sessionData.TrackNumTurns = ExtractInt(trimmed);
            }
            else if (trimmed.StartsWith("CarID:"))
            {
                // Only set from session-level CarID if we haven't already set it from Drivers loop
                if (!carIdSet)
                {
                    // This else-if chain also runs on lines inside the Drivers loop, so each
                    // driver listed before the player sets these three fields here. carIdSet,
                    // carNameSet and carClassSet stop drivers listed after the player from
                    // overwriting the player's values.
                    sessionData.IracingCarId = ExtractInt(trimmed);
                }
            }
            else if (trimmed.StartsWith("CarScreenName:"))
            {
                // Only set from session-level CarScreenName if we haven't already set it from Drivers loop
                if (!carNameSet)
                {
                    sessionData.CarName = ExtractString(trimmed);
                }
            }
            else if (trimmed.StartsWith("CarClassShortName:"))
            {
                // Only set from session-level CarClassShortName if we haven't already set it from Drivers loop
                if (!carClassSet)
                {
                    sessionData.CarClass = ExtractString(trimmed);
                }
            }
            else if (trimmed.StartsWith("SessionType:"))
            {
                // Applied only if CurrentSessionNum was seen on an earlier line and the latest "-
                // SessionNum:" equals it. Otherwise SessionType stays as it was.
                var sessionTypeStr = ExtractString(trimmed)?.ToLower() ?? "";
                // Only parse if this is the current session (matches current driver's SessionNum)
                // The Sessions list can contain multiple sessions, but CurrentSessionNum tells us which one is active
                if (driverSessionNum.HasValue && currentSessionNum.HasValue && 
                    driverSessionNum.Value == currentSessionNum.Value)
                {
                    // The order of checks matters: "race" wins over every later match. Anything
                    // unmatched, including an empty value, becomes "practice".
                    if (sessionTypeStr.Contains("race"))
                        sessionData.SessionType = "race";
                    else if (sessionTypeStr.Contains("qualify") || sessionTypeStr.Contains("quali"))
                        sessionData.SessionType = "qualify";
                    else if (sessionTypeStr.Contains("practice"))
                        sessionData.SessionType = "practice";
                    else if (sessionTypeStr.Contains("test"))
                        sessionData.SessionType = "test";
                    else if (sessionTypeStr.Contains("time trial") || sessionTypeStr.Contains("time attack"))
                        sessionData.SessionType = "time_trial";
                    else
                        sessionData.SessionType = "practice"; // default
                }
            }
            else if (trimmed.StartsWith("WeatherType:"))
            {
                sessionData.WeatherType = ExtractString(trimmed);
            }
            else if (trimmed.StartsWith("TrackSurfaceTemp:"))
            {
                sessionData.TrackTempStart = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackAirTemp:"))
            {
                sessionData.AirTempStart = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackWindVel:"))
            {
                sessionData.WindSpeed = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackWindDir:"))
            {
                sessionData.WindDirection = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackRelativeHumidity:"))
            {
                var humidityValue = ExtractDouble(trimmed);
                if (humidityValue.HasValue)
                {
                    // The cast truncates, for example 55.9 gives 55.
                    sessionData.Humidity = (int)humidityValue.Value;
                }
            }
            else if (trimmed.StartsWith("TrackSkies:"))
            {
                sessionData.TrackSkies = ExtractString(trimmed);
            }
            else if (trimmed.StartsWith("TrackSurfaceTempCrew:"))
            {
                sessionData.TrackSurfaceTempCrew = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackAirPressure:"))
            {
                sessionData.AirPressure = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackAirDensity:"))
            {
                sessionData.AirDensity = ExtractDouble(trimmed);
            }
            else if (trimmed.StartsWith("TrackFogLevel:"))
            {
                var fogLevel = ExtractDouble(trimmed);
                if (fogLevel.HasValue)
                {
                    sessionData.FogLevel = (int)fogLevel.Value;
                }
            }
            else if (trimmed.StartsWith("TrackPrecipitation:"))
            {
                var precip = ExtractDouble(trimmed);
                if (precip.HasValue)
                {
                    sessionData.Precipitation = (int)precip.Value;
                }
            }
            else if (trimmed.StartsWith("TimeOfDay:"))
            {
                sessionData.TimeOfDay = ExtractString(trimmed);
            }
            else if (trimmed.StartsWith("Date:"))
            {
                var dateStr = ExtractString(trimmed);
                // TryParse uses the current culture's date format.
                if (!string.IsNullOrEmpty(dateStr) && DateTime.TryParse(dateStr, out var date))
                {
                    sessionData.SessionDate = date;
                }
            }
            else if (trimmed.StartsWith("IsFixedSetup:"))
            {
                var isFixed = ExtractInt(trimmed);
                // Any value other than 1, including a missing or unparseable one, gives false.
                sessionData.IsFixedSetup = isFixed == 1;
            }
        }
        
        // Fallback: if the player driver was not identified, mark the driver as unknown
        if (sessionData.IracingDriverId == 0 || string.IsNullOrEmpty(sessionData.IracingDriverName))
        {
            // An ID of 0 or an empty name resets both, so a name found without an ID still becomes
            // "Unknown Driver".
            sessionData.IracingDriverId = 0;
            sessionData.IracingDriverName = "Unknown Driver";
        }

        // Convert wind speed from m/s to km/h
        if (sessionData.WindSpeed.HasValue)
        {
            // Example: 5 m/s gives 18 km/h.
            sessionData.WindSpeedKmh = Math.Round(sessionData.WindSpeed.Value * 3.6, 2);
        }

        // Generate session identifier
        sessionData.SessionIdentifier = GenerateSessionIdentifier(sessionData);

        // Store sector split points in sessionData for use during lap processing
        if (sectorSplitPoints.Any())
        {
            sessionData.SectorSplitPoints = sectorSplitPoints;
        }

        // Store ride height data in SessionInfo dictionary
        if (sessionData.SessionInfo == null)
            sessionData.SessionInfo = new Dictionary<string, object>();
        
        // A missing corner is stored as 0 and counts as 0 in the averages. Example: LF 0.06 with
        // RF missing gives a front average of 0.03.
        if (rideHeightLF.HasValue || rideHeightRF.HasValue || rideHeightLR.HasValue || rideHeightRR.HasValue)
        {
            sessionData.SessionInfo["RideHeightLF"] = rideHeightLF ?? 0.0;
            sessionData.SessionInfo["RideHeightRF"] = rideHeightRF ?? 0.0;
            sessionData.SessionInfo["RideHeightLR"] = rideHeightLR ?? 0.0;
            sessionData.SessionInfo["RideHeightRR"] = rideHeightRR ?? 0.0;
            
            // Calculate average front and rear
            double frontAvg = ((rideHeightLF ?? 0.0) + (rideHeightRF ?? 0.0)) / 2.0;
            double rearAvg = ((rideHeightLR ?? 0.0) + (rideHeightRR ?? 0.0)) / 2.0;
            sessionData.SessionInfo["RideHeightFront"] = frontAvg;
            sessionData.SessionInfo["RideHeightRear"] = rearAvg;
        }
        
        // Extract CarSetup section from raw YAML and store the parsed structure in SetupData
        var carSetup = ExtractCarSetup(sessionInfoYaml);
        
        // Null when the section is absent or fails to parse.
        sessionData.SetupData = carSetup;
    }

    /// <summary>
    /// Generate a unique session identifier
    /// </summary>
    private string GenerateSessionIdentifier(TelemetrySessionData sessionData)
    {
        // Use SessionID if available, otherwise generate from date/driver/track/car
        if (sessionData.IracingSessionId.HasValue && sessionData.IracingSessionId.Value != 0)
        {
            return sessionData.IracingSessionId.Value.ToString();
        }

        // This includes the current time, so re-parsing the same file without a SessionID gives a
        // new identifier each time, shaped trn_{driver}_{seconds}_{track}_{car}.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return $"trn_{sessionData.IracingDriverId}_{timestamp}_{sessionData.IracingTrackId}_{sessionData.IracingCarId}";
    }

    /// <summary>
    /// Create sample data from telemetry
    /// </summary>
    private SampleData CreateSampleData(TelemetryData telemetry, int lapNumber)
    {
        // Convert SessionTime to UTC time offset (will be set properly after we know session start time)
        var utcTime = DateTime.UtcNow;
        var sessionTimeSeconds = telemetry.SessionTime;
        // Placeholder only, set to the current time plus SessionTime, for example plus 120.5 s.
        // ParseIbtFileAsync rewrites it from the session date.
        var sampleTime = utcTime.AddTicks((long)(sessionTimeSeconds * TimeSpan.TicksPerSecond));
        
        // Pedal inputs are clamped to [0, 1]. Speed is converted with 50 m/s giving 180 km/h. Rpm
        // is truncated.
        var sample = new SampleData
        {
            Time = sampleTime, // Will be updated to proper UTC time after session start time is known
            LapNumber = lapNumber,
            
            // Basic
            Speed = telemetry.Speed * 3.6, // m/s to km/h
            Rpm = (int)telemetry.RPM,
            Gear = telemetry.Gear,
            Throttle = Math.Max(0.0, Math.Min(1.0, telemetry.Throttle)),
            Brake = Math.Max(0.0, Math.Min(1.0, telemetry.Brake)),
            Clutch = Math.Max(0.0, Math.Min(1.0, telemetry.Clutch)),
            
            // Steering & Inputs
            SteeringWheelAngle = telemetry.SteeringWheelAngle,
            
            // Advanced Dynamics
            LatAccel = telemetry.LatAccel,
            LongAccel = telemetry.LongAccel,
            VertAccel = telemetry.VertAccel,
            YawRate = telemetry.YawRate,
            PitchRate = telemetry.PitchRate,
            RollRate = telemetry.RollRate,
            VelocityX = telemetry.VelocityX,
            VelocityY = telemetry.VelocityY,
            
            // Tires - Surface temps (average of L, M, R)
            TireTempLfSurface = AvgValue(telemetry.LFtempL, telemetry.LFtempM, telemetry.LFtempR),
            TireTempRfSurface = AvgValue(telemetry.RFtempL, telemetry.RFtempM, telemetry.RFtempR),
            TireTempLrSurface = AvgValue(telemetry.LRtempL, telemetry.LRtempM, telemetry.LRtempR),
            TireTempRrSurface = AvgValue(telemetry.RRtempL, telemetry.RRtempM, telemetry.RRtempR),
            
            // Tire wear (average of L, M, R)
            TireWearLf = AvgValue(telemetry.LFwearL, telemetry.LFwearM, telemetry.LFwearR),
            TireWearRf = AvgValue(telemetry.RFwearL, telemetry.RFwearM, telemetry.RFwearR),
            TireWearLr = AvgValue(telemetry.LRwearL, telemetry.LRwearM, telemetry.LRwearR),
            TireWearRr = AvgValue(telemetry.RRwearL, telemetry.RRwearM, telemetry.RRwearR),
            
            // Tire pressures
            TirePressureLf = telemetry.LFpressure,
            TirePressureRf = telemetry.RFpressure,
            TirePressureLr = telemetry.LRpressure,
            TirePressureRr = telemetry.RRpressure,
            
            // Engine
            FuelLevel = telemetry.FuelLevel,
            FuelUsePerHour = telemetry.FuelUsePerHour,
            OilTemp = telemetry.OilTemp,
            OilPressure = telemetry.OilPress,
            WaterTemp = telemetry.WaterTemp,
            EngineWarnings = (int)telemetry.EngineWarnings,
            Voltage = telemetry.Voltage,
            ManifoldPressure = telemetry.ManifoldPress,
            
            // Lap tracking
            LapDistPct = telemetry.LapDistPct,
            LapCurrentLapTime = telemetry.LapCurrentLapTime,
            LapLastLapTime = telemetry.LapLastLapTime,
            LapBestLapTime = telemetry.LapBestLapTime,
            LapDeltaToBestLap = telemetry.LapDeltaToBestLap,
            LapDeltaToOptimalLap = telemetry.LapDeltaToOptimalLap,
            
            // Session state
            SessionTime = telemetry.SessionTime,
            SessionTimeRemain = telemetry.SessionTimeRemain,
            PlayerTrackSurface = telemetry.PlayerTrackSurface.ToString(),
            
            // Weather (preserve original values, don't default to 0)
            TrackTemp = telemetry.TrackTemp,
            AirTemp = telemetry.AirTemp,
            AirPressure = telemetry.AirPressure,
            AirDensity = telemetry.AirDensity,
            TrackWetness = ConvertTrackWetnessToInt(telemetry.TrackWetness),
            Precipitation = telemetry.Precipitation,
            
            // Setup/Suspension
            FrontRideHeight = null,
            RearRideHeight = null,
            BrakeBias = telemetry.dcBrakeBias,
            
            // State
            SessionFlags = (int)telemetry.SessionFlags,
            OnPitRoad = telemetry.OnPitRoad,
            CarIdxLap = lapNumber,
            
            // Additional data
            AdditionalData = new Dictionary<string, object>
            {
                { "lat", telemetry.Lat },
                { "lon", telemetry.Lon },
                { "alt", telemetry.Alt }
            }
        };

        return sample;
    }

    /// <summary>
    /// Calculate average of non-zero values
    /// </summary>
    private double? AvgValue(params float[] values)
    {
        // Zero and negative readings are ignored. Example: 80, 0, 90 gives 85. All zero gives
        // null.
        var nonZero = values.Where(v => v > 0).ToList();
        return nonZero.Any() ? nonZero.Average() : null;
    }

    /// <summary>
    /// Create lap data from statistics
    /// </summary>
    private LapData CreateLapData(LapStatistics stats, List<SampleData> samples)
    {
        // Get samples for this lap
        var lapSamples = samples.Where(s => s.LapNumber == stats.LapNumber).ToList();
        
        // Calculate incident count
        int incidentCount = Math.Max(0, stats.IncidentCountEnd - stats.IncidentCountStart);
        
        // Calculate last sector time (remaining time after all previous sectors)
        // Sector times are cumulative, so we need to add a final sector that represents
        // the remaining time from the last sector boundary to lap completion
        if (stats.SectorTimes.Any() && stats.SectorStartTime.HasValue && stats.BestLapTime.HasValue)
        {
            // This appends to stats.SectorTimes, so a lap summary must be built only once per
            // LapStatistics. Example: lap 90.0 s, sectors 30.2 and 29.8 gives a final sector of
            // 30.0.
            double sumSectors = stats.SectorTimes.Sum();
            double remainingTime = stats.BestLapTime.Value - sumSectors;
            
            // Add the last sector if there's remaining time (should always be positive)
            if (remainingTime > 0)
            {
                stats.SectorTimes.Add(remainingTime);
            }
        }
        
        // Calculate averages for environment data
        double? avgAirTemp = lapSamples.Any() && lapSamples.Any(s => s.AirTemp.HasValue) 
            ? lapSamples.Where(s => s.AirTemp.HasValue).Average(s => s.AirTemp!.Value) 
            : null;
        double? avgTrackTemp = lapSamples.Any() && lapSamples.Any(s => s.TrackTemp.HasValue) 
            ? lapSamples.Where(s => s.TrackTemp.HasValue).Average(s => s.TrackTemp!.Value) 
            : null;
        double? avgAirPressure = lapSamples.Any() && lapSamples.Any(s => s.AirPressure.HasValue) 
            ? lapSamples.Where(s => s.AirPressure.HasValue).Average(s => s.AirPressure!.Value) 
            : null;
        double? avgAirDensity = lapSamples.Any() && lapSamples.Any(s => s.AirDensity.HasValue) 
            ? lapSamples.Where(s => s.AirDensity.HasValue).Average(s => s.AirDensity!.Value) 
            : null;
        
        // Get representative trackWetness and precipitation (most common value)
        // Preserve null if no samples have weather data
        int? trackWetness = lapSamples.Any() && lapSamples.Any(s => s.TrackWetness.HasValue)
            ? lapSamples.Where(s => s.TrackWetness.HasValue)
                .GroupBy(s => s.TrackWetness!.Value)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault()?.Key
            : null;
        // Precipitation is averaged over the samples that report it. trackWetness above keeps the
        // most frequent value instead, and a tie goes to the value seen first in the lap.
        double? precipitation = lapSamples.Any() && lapSamples.Any(s => s.Precipitation.HasValue)
            ? lapSamples.Where(s => s.Precipitation.HasValue).Average(s => s.Precipitation!.Value)
            : null;
        
        // Determine the tire stint this lap belongs to (new tires show a significant tire wear increase)
        // Order samples by time to ensure proper sequence
        var orderedSamples = samples.OrderBy(s => s.Time).ToList();
        
        SampleData? newTireInstallSample = null;
        SampleData? tireWearEndSample = null;
        if (lapSamples.Any())
        {
            // IndexOf returns -1 if the sample is not found. The loop is then skipped and the
            // fallback below applies.
            var firstLapSampleIndex = orderedSamples.IndexOf(lapSamples.First());
            
            // Walk back from the lap start until new tires were installed or the first sample is reached
            for (int i = firstLapSampleIndex; i >= 0; i--)
            {
                var currentSample = orderedSamples[i];
                if (i == 0)
                {
                    newTireInstallSample = currentSample;
                    break;
                }
                
                var prevSample = orderedSamples[i - 1];
                // Only left-front wear is checked. A rise of more than 0.05 between consecutive
                // samples marks a fresh set.
                if ((currentSample.TireWearLf ?? 0) > (prevSample.TireWearLf ?? 0) + 0.05) // Significant wear increase
                {
                    newTireInstallSample = currentSample;
                    break;
                }
            }
            
            if (newTireInstallSample == null)
            {
                newTireInstallSample = orderedSamples.First();
            }
            
            // Walk forward until the next tire change; the sample before it ends the stint
            for (int i = orderedSamples.IndexOf(newTireInstallSample) + 1; i < orderedSamples.Count; i++)
            {
                var currentSample = orderedSamples[i];
                var prevSample = orderedSamples[i - 1];
                // TireWearStart and TireWearEnd span the whole stint containing this lap, not just
                // the lap.
                if ((currentSample.TireWearLf ?? 0) > (prevSample.TireWearLf ?? 0) + 0.05)
                {
                    tireWearEndSample = prevSample;
                    break;
                }
            }
            
            if (tireWearEndSample == null)
            {
                tireWearEndSample = orderedSamples.Last();
            }
        }
        
        // First and last samples of this lap
        var firstLapSample = lapSamples.Any() ? lapSamples.First() : null;
        var lastLapSample = lapSamples.Any() ? lapSamples.Last() : null;

        // LapTime is in milliseconds, for example 92.345 s gives 92345. Valid means no new
        // incidents. Sectors beyond seven are dropped. A null Speed or Rpm counts as 0 in the
        // averages and maxima.
        var lapData = new LapData
        {
            LapNumber = stats.LapNumber,
            LapTime = stats.BestLapTime.HasValue ? stats.BestLapTime.Value * 1000.0 : null, // Convert to ms
            Valid = incidentCount == 0, // Consider valid if no incidents
            IncidentCount = incidentCount,
            Sector1Time = stats.SectorTimes.Count > 0 ? stats.SectorTimes[0] * 1000.0 : null,
            Sector2Time = stats.SectorTimes.Count > 1 ? stats.SectorTimes[1] * 1000.0 : null,
            Sector3Time = stats.SectorTimes.Count > 2 ? stats.SectorTimes[2] * 1000.0 : null,
            Sector4Time = stats.SectorTimes.Count > 3 ? stats.SectorTimes[3] * 1000.0 : null,
            Sector5Time = stats.SectorTimes.Count > 4 ? stats.SectorTimes[4] * 1000.0 : null,
            Sector6Time = stats.SectorTimes.Count > 5 ? stats.SectorTimes[5] * 1000.0 : null,
            Sector7Time = stats.SectorTimes.Count > 6 ? stats.SectorTimes[6] * 1000.0 : null,
            FuelStart = stats.FuelStart,
            FuelEnd = stats.FuelEnd,
            AvgSpeed = lapSamples.Any() ? lapSamples.Average(s => s.Speed ?? 0) : null,
            MaxSpeed = lapSamples.Any() ? lapSamples.Max(s => s.Speed ?? 0) : null,
            AvgRpm = lapSamples.Any() ? (int?)lapSamples.Average(s => s.Rpm ?? 0) : null,
            MaxRpm = lapSamples.Any() ? (int?)lapSamples.Max(s => s.Rpm ?? 0) : null,
            TireTempsStart = firstLapSample != null ? new Dictionary<string, double>
            {
                { "LF", firstLapSample.TireTempLfSurface ?? 0 },
                { "RF", firstLapSample.TireTempRfSurface ?? 0 },
                { "LR", firstLapSample.TireTempLrSurface ?? 0 },
                { "RR", firstLapSample.TireTempRrSurface ?? 0 }
            } : null,
            TireTempsEnd = lastLapSample != null ? new Dictionary<string, double>
            {
                { "LF", lastLapSample.TireTempLfSurface ?? 0 },
                { "RF", lastLapSample.TireTempRfSurface ?? 0 },
                { "LR", lastLapSample.TireTempLrSurface ?? 0 },
                { "RR", lastLapSample.TireTempRrSurface ?? 0 }
            } : null,
            TireWearStart = newTireInstallSample != null ? new Dictionary<string, double>
            {
                { "LF", newTireInstallSample.TireWearLf ?? 0 },
                { "RF", newTireInstallSample.TireWearRf ?? 0 },
                { "LR", newTireInstallSample.TireWearLr ?? 0 },
                { "RR", newTireInstallSample.TireWearRr ?? 0 }
            } : null,
            TireWearEnd = tireWearEndSample != null ? new Dictionary<string, double>
            {
                { "LF", tireWearEndSample.TireWearLf ?? 0 },
                { "RF", tireWearEndSample.TireWearRf ?? 0 },
                { "LR", tireWearEndSample.TireWearLr ?? 0 },
                { "RR", tireWearEndSample.TireWearRr ?? 0 }
            } : null,
            AvgAirTemp = avgAirTemp,
            AvgTrackTemp = avgTrackTemp,
            AvgAirPressure = avgAirPressure,
            AvgAirDensity = avgAirDensity,
            TrackWetness = trackWetness,
            Precipitation = precipitation
        };

        return lapData;
    }

    /// <summary>
    /// Calculate sector times based on lap distance percentage
    /// </summary>
    private void CalculateSectorTimes(
        LapStatistics stats, 
        double lapDistPct, 
        double sessionTime,
        List<SectorSplitPoint> sectorSplitPoints)
    {
        // Extract sector start percentages (skip sector 0, which is the start/finish line)
        // Sort by SectorStartPct to ensure they're in order
        var sectorBoundaries = sectorSplitPoints
            .Where(s => s.SectorNum > 0)
            .OrderBy(s => s.SectorStartPct)
            .Select(s => s.SectorStartPct)
            .ToList();
        
        // With no entries having SectorNum > 0, no sector times are recorded.
        if (!sectorBoundaries.Any())
        {
            return;
        }
        
        // Find which sector we're currently in based on LapDistPct
        // Sectors are: 0 to sectorBoundaries[0], then sectorBoundaries[0] to sectorBoundaries[1], etc.
        int currentSectorIndex = 0;
        // Example: with boundaries [0.33, 0.66], a LapDistPct of 0.5 gives index 1 and 0.7 gives
        // index 2.
        for (int i = 0; i < sectorBoundaries.Count; i++)
        {
            if (lapDistPct >= sectorBoundaries[i])
            {
                currentSectorIndex = i + 1; // Sector 1, 2, 3, etc.
            }
        }

        // If we've crossed into a new sector, record the time for the previous sector
        if (currentSectorIndex > stats.CurrentSector)
        {
            // We've crossed one or more sector boundaries
            // Calculate time for all sectors we've passed through
            for (int sector = stats.CurrentSector; sector < currentSectorIndex; sector++)
            {
                // SectorStartTime begins at the lap's first sample time, not the exact line
                // crossing, so sector 1 includes that offset.
                if (stats.SectorStartTime.HasValue && sector < sectorBoundaries.Count)
                {
                    // Use linear interpolation to estimate crossing time
                    double boundaryPct = sectorBoundaries[sector];
                    // Without a bracketing previous position, for example several boundaries
                    // passed in one sample, the current sample's time is used.
                    double crossingTime = sessionTime;
                    
                    // If we have previous position data, interpolate the exact crossing time
                    // This gives more accurate sector timing instead of using discrete sample times
                    if (stats.LastLapDistPct < boundaryPct && lapDistPct >= boundaryPct)
                    {
                        // Interpolate between last position and current position
                        double pctDelta = lapDistPct - stats.LastLapDistPct;
                        if (pctDelta > 0)
                        {
                            double pctFromLastToBoundary = boundaryPct - stats.LastLapDistPct;
                            double interpolationFactor = pctFromLastToBoundary / pctDelta;
                            
                            // Interpolate both position and time
                            double timeDelta = sessionTime - stats.LastSessionTime;
                            // Example: at 0.30 when t=100.0 and at 0.36 when t=101.0, a boundary
                            // at 0.33 gives a factor of 0.5 and a crossing at 100.5.
                            crossingTime = stats.LastSessionTime + (timeDelta * interpolationFactor);
                        }
                    }
                    
                    double sectorTime = crossingTime - stats.SectorStartTime.Value;
                    stats.SectorTimes.Add(sectorTime);
                    stats.SectorStartTime = crossingTime;
                }
            }
            stats.CurrentSector = currentSectorIndex;
        }
        
        // Update tracking for next interpolation
        stats.LastLapDistPct = lapDistPct;
        // Updated on every sample, crossing or not, so interpolation always uses the immediately
        // preceding sample.
        stats.LastSessionTime = sessionTime;
    }

    /// <summary>
    /// Update lap statistics with sample data
    /// </summary>
    private void UpdateLapStatistics(LapStatistics stats, TelemetryData telemetry)
    {
        // Update fuel
        if (stats.FuelStart == null)
            stats.FuelStart = telemetry.FuelLevel;
        // FuelStart comes from the lap's first sample and FuelEnd from its latest.
        stats.FuelEnd = telemetry.FuelLevel;

        // Note: Sector times are calculated based on LapDistPct crossing boundaries
        // This is handled separately in the main processing loop
    }

    /// <summary>
    /// Extract integer from YAML line (e.g., "SessionID: 81930707")
    /// </summary>
    private int ExtractInt(string line)
    {
        var parts = line.Split(':');
        if (parts.Length < 2)
            return 0;
        
        // Takes the part after the last colon. Any parse failure gives 0, which looks the same as
        // a real 0.
        var valueStr = parts.LastOrDefault()?.Trim();
        if (int.TryParse(valueStr, out int value))
            return value;
        
        return 0;
    }

    /// <summary>
    /// Extract long from YAML line (e.g., "SessionID: 81930707")
    /// </summary>
    private long ExtractLong(string line)
    {
        var parts = line.Split(':');
        if (parts.Length < 2)
            return 0;
        
        // Same rules as ExtractInt. Any failure gives 0.
        var valueStr = parts.LastOrDefault()?.Trim();
        if (long.TryParse(valueStr, out long value))
            return value;
        
        return 0;
    }

    /// <summary>
    /// Extract double from YAML line
    /// </summary>
    private double? ExtractDouble(string line)
    {
        var parts = line.Split(':');
        if (parts.Length < 2)
            return null;
        
        // Only the first word after the colon is parsed. Example: "TrackLength: 5.80 km" gives
        // 5.80.
        var valueStr = parts[1].Trim().Split(' ').FirstOrDefault();
        if (double.TryParse(valueStr, System.Globalization.NumberStyles.Float, 
            System.Globalization.CultureInfo.InvariantCulture, out double value))
            return value;
        
        return null;
    }

    /// <summary>
    /// Extract string from YAML line
    /// </summary>
    private string? ExtractString(string line)
    {
        // Splits at the first colon only, so "TimeOfDay: 1:00 pm" gives "1:00 pm". Surrounding
        // quotes are removed.
        var parts = line.Split(new[] { ':' }, 2);
        if (parts.Length > 1)
        {
            return parts[1].Trim().Trim('"');
        }
        return null;
    }

    /// <summary>
    /// Calculate MD5 hash of a file
    /// </summary>
    private string CalculateMD5(string filePath)
    {
        using (var md5 = System.Security.Cryptography.MD5.Create())
        {
            using (var stream = File.OpenRead(filePath))
            {
                // The whole file is read once before parsing. Identical files always give the same
                // hash.
                var hash = md5.ComputeHash(stream);
                // 32 lowercase hex characters with no separators.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Convert SDK TrackWetness value to integer by its name
    /// Preserves null if wetness is null to maintain data integrity
    /// </summary>
    private int? ConvertTrackWetnessToInt(object? wetness)
    {
        if (wetness == null)
            return null;
            
        // Matched on the enum's name. An unknown name gives null, never 0.
        return wetness.ToString() switch
        {
            "Dry" => 0,
            "MostlyDry" => 1,
            "VeryLightlyWet" => 2,
            "LightlyWet" => 3,
            "ModeratelyWet" => 4,
            "VeryWet" => 5,
            "ExtremelyWet" => 6,
            // Don't default to 0 - preserve the actual value or null
            _ => null
        };
    }

    /// <summary>
    /// Parse a YAML section into a nested dictionary structure
    /// </summary>
    private Dictionary<string, object> ParseYamlSection(List<string> lines, int minIndent)
    {
        var result = new Dictionary<string, object>();
        
        if (lines.Count == 0)
            return result;
        
        // Find the first non-empty line to determine the expected indent level
        int? expectedIndent = null;
        foreach (var line in lines)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                // Only spaces count toward indentation. Tabs do not.
                var indent = line.TakeWhile(c => c == ' ').Count();
                expectedIndent = indent;
                break;
            }
        }
        
        if (expectedIndent == null)
            return result;
        
        int currentIndent = expectedIndent.Value;
        int i = 0;
        
        while (i < lines.Count)
        {
            var line = lines[i];
            var trimmed = line.Trim();
            
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                i++;
                continue;
            }
            
            var indent = line.TakeWhile(c => c == ' ').Count();
            
            // If we've moved back to a lower indent, stop parsing this section
            if (indent < currentIndent)
            {
                // A shallower line ends this level. Deeper lines not under an empty-valued key are
                // skipped.
                break;
            }
            
            // Skip lines with higher indent (they belong to nested structures we're not processing at this level)
            if (indent > currentIndent)
            {
                i++;
                continue;
            }
            
            // This is an attribute at our current level
            if (trimmed.Contains(':'))
            {
                var colonIndex = trimmed.IndexOf(':');
                var key = trimmed.Substring(0, colonIndex).Trim();
                var valueStr = trimmed.Substring(colonIndex + 1).Trim();
                
                // A key with an empty value and no deeper lines is left out of the result.
                if (string.IsNullOrEmpty(valueStr))
                {
                    // This is a nested dictionary - collect lines with higher indent
                    int nestedStartIndex = i + 1;
                    var nestedLines = new List<string>();
                    
                    // Collect all lines that belong to this nested dictionary (higher indent)
                    for (int j = nestedStartIndex; j < lines.Count; j++)
                    {
                        var nestedLine = lines[j];
                        if (string.IsNullOrWhiteSpace(nestedLine))
                        {
                            // Blank lines are kept so that the skip by nestedLines.Count stays
                            // aligned with the source list.
                            nestedLines.Add(nestedLine);
                            continue;
                        }
                        
                        var nestedIndent = nestedLine.TakeWhile(c => c == ' ').Count();
                        
                        // If we hit a line at our level or lower, stop
                        if (nestedIndent <= indent)
                        {
                            break;
                        }
                        
                        nestedLines.Add(nestedLine);
                    }
                    
                    // Recursively parse this nested section
                    if (nestedLines.Any())
                    {
                        result[key] = ParseYamlSection(nestedLines, indent);
                        // Together with the i++ below, this moves past the key line and all of its
                        // nested lines. A duplicate key overwrites the earlier one.
                        i += nestedLines.Count;
                    }
                }
                else
                {
                    // Parse value immediately
                    result[key] = ParseYamlValue(valueStr);
                }
            }
            
            i++;
        }
        
        return result;
    }
    
    /// <summary>
    /// Parse a YAML value string into appropriate type (bool, number, or string)
    /// </summary>
    private object ParseYamlValue(string valueStr)
    {
        // Handle empty values
        if (string.IsNullOrWhiteSpace(valueStr))
            return string.Empty;
        
        // Remove inline comments (everything after #)
        if (valueStr.Contains('#'))
        {
            // Everything from the first '#' onward is dropped, even inside a quoted value.
            valueStr = valueStr.Substring(0, valueStr.IndexOf('#')).Trim();
        }
        
        // Try to parse as bool
        if (valueStr.Equals("true", StringComparison.OrdinalIgnoreCase) || 
            valueStr.Equals("yes", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (valueStr.Equals("false", StringComparison.OrdinalIgnoreCase) || 
            valueStr.Equals("no", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        
        // Try to parse as number (integer first, then double)
        if (int.TryParse(valueStr, out int intVal))
        {
            // Example: "3" gives the int 3, "3.5" gives a double, and "-24.0 mm" stays a string
            // with its unit.
            return intVal;
        }
        
        // Try double (including scientific notation)
        if (double.TryParse(valueStr.Split(' ')[0], System.Globalization.NumberStyles.Float, 
            System.Globalization.CultureInfo.InvariantCulture, out double doubleVal))
        {
            // Check if it has a unit suffix (e.g., "-24.0 mm")
            if (valueStr.Contains(' '))
            {
                // Keep as string to preserve unit information
                return valueStr;
            }
            return doubleVal;
        }
        
        // Default to string
        return valueStr.Trim('"'); // Remove quotes if present
    }

    /// <summary>
    /// Extract CarSetup section from raw session info YAML and parse it into a nested dictionary structure
    /// </summary>
    private Dictionary<string, object>? ExtractCarSetup(string sessionInfoYaml)
    {
        try
        {
            var allLines = sessionInfoYaml.Split('\n');
            
            // Find the CarSetup section header (leading whitespace ignored)
            int carSetupIndex = -1;
            for (int i = 0; i < allLines.Length; i++)
            {
                var line = allLines[i];
                var trimmed = line.Trim();
                // Matched after trimming, so an indented header is accepted too. Only the first
                // one is used.
                if (trimmed == "CarSetup:")
                {
                    carSetupIndex = i;
                    break;
                }
            }
            
            if (carSetupIndex == -1)
            {
                return null;
            }
            
            // Find where CarSetup section actually ends
            // The NEXT section after CarSetup will be at root level (no indent) with a colon
            // Skip the CarSetup header itself at carSetupIndex
            int carSetupEndIndex = allLines.Length; // Default to end of file
            for (int i = carSetupIndex + 1; i < allLines.Length; i++)
            {
                var line = allLines[i];
                var trimmed = line.Trim();
                
                // Check if this line starts at the root level (no indent) and has a colon
                // This indicates the start of the next top-level section
                if (line.Length > 0 && !line.StartsWith(' ') && !line.StartsWith('\t'))
                {
                    // Line starts with no whitespace - check if it's a section header
                    if (trimmed.Contains(':') || trimmed == "...")
                    {
                        // Found the start of the next section
                        carSetupEndIndex = i;
                        break;
                    }
                }
            }
            
            // Extract only the CarSetup section lines (line carSetupIndex is the header, content is after)
            var carSetupLines = allLines
                .Skip(carSetupIndex + 1) // Skip the "CarSetup:" header line at carSetupIndex
                .Take(carSetupEndIndex - carSetupIndex - 1) // Take content lines only (exclude header)
                .ToList();
            
            // Parse the YAML section into a nested dictionary structure
            var carSetup = ParseYamlSection(carSetupLines, 0);
            
            return carSetup;
        }
        catch (Exception)
        {
            // Any exception makes SetupData null, the same as when the section is absent.
            return null;
        }
    }
}

