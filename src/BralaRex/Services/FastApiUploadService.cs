/*
 * Uploads one telemetry session to the web API in two phases. CreateSessionAsync posts the session
 * metadata and laps as one gzip-compressed JSON request and gets back a session id and a lap
 * offset. The offset is then added to every sample's lap number in place.
 * UploadSamplesParallelAsync next splits the samples into batches of BATCH_SIZE, each sent by
 * UploadSampleBatchAsync as its own compressed POST, with at most MAX_PARALLEL_UPLOADS running at
 * once. Any HTTP error becomes an exception that reaches the caller of UploadTelemetryAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BralaRex.Models;

namespace BralaRex.Services;

/// <summary>
/// FastAPI Upload Service für Desktop-App
/// Verwendet paralleles Multi-Threaded Upload mit gzip-Komprimierung
/// </summary>
public class FastApiUploadService
{
    /// <summary>
    /// The base URL and token are fixed at construction; the token lives in the default headers, so
    /// every request carries it.
    /// </summary>
    private readonly string _apiBaseUrl;
    private readonly string _apiToken;
    private readonly HttpClient _httpClient;

    // Batch-Größe: 5000 Samples pro Request
    private const int BATCH_SIZE = 5000;

    // Parallele Upload-Threads
    private const int MAX_PARALLEL_UPLOADS = 3;

    // Request-Timeout: 5 Minuten pro Request
    private const int REQUEST_TIMEOUT_MINUTES = 5;

    public FastApiUploadService(string apiBaseUrl, string apiToken)
    {
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        _apiToken = apiToken;

        // The timeout applies to each request separately, so every batch gets the full five
        // minutes.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(REQUEST_TIMEOUT_MINUTES)
        };

        // Bearer Token für alle Requests setzen
        _httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", _apiToken);
    }

    /// <summary>
    /// Upload von Telemetrie-Session mit FastAPI (paralleles Multi-Threading)
    ///
    /// Workflow:
    /// 1. Erstelle Session mit Metadaten und Laps (1 Request)
    /// 2. Upload Samples parallel in 5000er Batches (3 Threads)
    /// </summary>
    public async Task<UploadResult> UploadTelemetryAsync(
        TelemetrySessionData data,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Times both the session request and all batch uploads, and provides DurationMs.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Schritt 1: Erstelle Session mit allen Features
            progress?.Report(2); // 2% - Vorbereitung
            // If session creation throws, no samples are sent and the exception leaves through the
            // catch below unchanged.
            var sessionCreateData = await CreateSessionAsync(data, cancellationToken);
            int sessionId = sessionCreateData.SessionId;
            int lapOffset = sessionCreateData.LapOffset;

            progress?.Report(5); // 5% - Session erstellt

            // Schritt 1.5: Apply lap offset to all samples (for cumulative lap numbering)
            if (lapOffset > 0)
            {
                // Changes the caller's SampleData objects, so uploading the same data twice adds
                // the offset twice. For example, with lap_offset 3, a sample on lap 2 is sent as
                // lap 5.
                foreach (var sample in data.Samples)
                {
                    sample.LapNumber += lapOffset;
                }
            }

            // Schritt 2: Paralleles Multi-Threaded Upload der Samples
            int uploadedSamples = await UploadSamplesParallelAsync(
                sessionId,
                data.Samples,
                progress,
                cancellationToken
            );

            stopwatch.Stop();
            progress?.Report(100); // 100% - Fertig

            // TotalLaps is the local lap count, not a value from the server.
            return new UploadResult
            {
                Success = true,
                SessionId = sessionId,
                TotalLaps = data.Laps.Count,
                TotalSamples = uploadedSamples,
                DurationMs = stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Erstelle Telemetry-Session mit allen Metadaten und Laps
    /// </summary>
    private async Task<SessionCreateData> CreateSessionAsync(
        TelemetrySessionData data,
        CancellationToken cancellationToken)
    {
        // The property names become the snake_case JSON keys, and top-level dates are formatted
        // here as strings. DateFormatString covers DateTime values nested deeper, and
        // NullValueHandling.Ignore leaves null fields out instead of sending null.
        var json = JsonConvert.SerializeObject(new
        {
            ibt_file_hash = data.IbtFileHash,

            // User & Team Context
            iracing_track_id = data.IracingTrackId,
            iracing_car_id = data.IracingCarId,
            iracing_subsession_id = data.IracingSubsessionId,
            iracing_driver_id = data.IracingDriverId,
            iracing_driver_name = data.IracingDriverName,
            iracing_session_id = data.IracingSessionId,

            // Session Identification & Metadata
            session_identifier = data.SessionIdentifier,
            session_type = data.SessionType,
            started_at = data.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"),
            recorded_at = data.RecordedAt?.ToString("yyyy-MM-dd HH:mm:ss"),
            ended_at = data.EndedAt?.ToString("yyyy-MM-dd HH:mm:ss"),

            // Track Metadata
            track_name = data.TrackName,
            track_config = data.TrackConfig,
            track_length_km = data.TrackLengthKm,
            track_category = data.TrackCategory,
            track_country = data.TrackCountry,
            track_altitude = data.TrackAltitude,
            track_latitude = data.TrackLatitude,
            track_longitude = data.TrackLongitude,
            track_north_offset = data.TrackNorthOffset,
            track_num_turns = data.TrackNumTurns,

            // Car Metadata
            car_name = data.CarName,
            car_class = data.CarClass,
            car_category = data.CarCategory,

            // Weather Metadata
            weather_type = data.WeatherType,
            track_temp_start = data.TrackTempStart,
            air_temp_start = data.AirTempStart,
            wind_speed = data.WindSpeed,
            wind_direction = data.WindDirection,
            humidity = data.Humidity,
            track_skies = data.TrackSkies,
            track_surface_temp_crew = data.TrackSurfaceTempCrew,
            air_pressure = data.AirPressure,
            air_density = data.AirDensity,
            wind_speed_kmh = data.WindSpeedKmh,

            // Additional Weather & Session Info
            fog_level = data.FogLevel,
            precipitation = data.Precipitation,
            time_of_day = data.TimeOfDay,
            session_date = data.SessionDate?.ToString("yyyy-MM-dd"),

            // Setup Data
            is_fixed_setup = data.IsFixedSetup,  // boolean direkt
            setup_data = data.SetupData,
            session_info = data.SessionInfo,

            // Sector Split Points
            sector_split_points = data.SectorSplitPoints,

            // Lap Data
            laps = data.Laps
        }, new JsonSerializerSettings
        {
            DateFormatString = "yyyy-MM-dd HH:mm:ss",
            NullValueHandling = NullValueHandling.Ignore
        });

        // Disposed together with the response once the request completes.
        using var content = await CreateGzipContent(json);

        using var response = await _httpClient.PostAsync(
            $"{_apiBaseUrl}/telemetry/sessions",
            content,
            cancellationToken
        );

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            // The exception message carries the status code and the raw response body.
            throw new Exception($"Session creation failed (HTTP {response.StatusCode}): {error}");
        }

        var result = JsonConvert.DeserializeObject<SessionCreateResponse>(
            await response.Content.ReadAsStringAsync(cancellationToken)
        );

        // A 2xx reply whose "success" is false still counts as a failure.
        if (result == null || !result.Success)
        {
            throw new Exception("Session creation failed: Invalid response");
        }

        return result.Data;
    }

    /// <summary>
    /// Upload von Samples in parallelen 5000er Batches
    /// Verwendet Task.WhenAll mit Semaphore für Thread-Kontrolle
    /// </summary>
    private async Task<int> UploadSamplesParallelAsync(
        int sessionId,
        List<SampleData> samples,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        int totalSamples = samples.Count;
        int uploadedCount = 0;
        int batchCount = 0;

        // Batches erstellen
        var batches = new List<List<SampleData>>();
        // For example, 12,000 samples give batches of 5000, 5000 and 2000. With no samples there
        // are no batches, and progress jumps from 5 to 100.
        for (int i = 0; i < totalSamples; i += BATCH_SIZE)
        {
            var batch = samples.Skip(i).Take(BATCH_SIZE).ToList();
            batches.Add(batch);
        }

        // Semaphore für Thread-Kontrolle: Max 3 parallele Uploads
        using var semaphore = new SemaphoreSlim(MAX_PARALLEL_UPLOADS);

        // Task-Liste für parallele Ausführung
        var uploadTasks = new List<Task>();

        foreach (var batch in batches)
        {
            batchCount++;

            // A task is created for every batch up front. The semaphore lets three of them upload
            // at once while the rest wait in WaitAsync, and cancellation stops waiting tasks
            // before they send anything.
            var uploadTask = Task.Run(async () =>
            {
                // Warte auf Thread-Slot
                await semaphore.WaitAsync(cancellationToken);

                // The try starts only after a slot is taken, so Release runs exactly once per
                // successful wait, even when the upload throws.
                try
                {
                    var batchStopwatch = System.Diagnostics.Stopwatch.StartNew();

                    await UploadSampleBatchAsync(sessionId, batch, cancellationToken);

                    batchStopwatch.Stop();

                    // Thread-sicherer Counter
                    int newCount = Interlocked.Add(ref uploadedCount, batch.Count);

                    // Progress berechnen (5% bis 95% für Samples)
                    double progressPercent = 5 + (newCount / (double)totalSamples * 90);
                    // Samples fill the span from 5 to 95 percent. With 12,000 samples, the first
                    // finished 5000-sample batch reports 5 + 5000/12000 × 90 = 42.5.
                    // Interlocked.Add gives each task the running total including its own batch,
                    // whatever order the batches finish in.
                    progress?.Report(progressPercent);
                }
                finally
                {
                    semaphore.Release();
                }
            }, cancellationToken);

            uploadTasks.Add(uploadTask);
        }

        // Warte auf alle Uploads
        await Task.WhenAll(uploadTasks);

        // Reached only if every batch succeeded, because Task.WhenAll rethrows a failed batch once
        // all tasks finish. Batches the server already accepted stay there.
        return uploadedCount;
    }

    /// <summary>
    /// Upload eines einzelnen Sample-Batches
    /// Mit gzip-Kompression
    /// </summary>
    private async Task UploadSampleBatchAsync(
        int sessionId,
        List<SampleData> batch,
        CancellationToken cancellationToken)
    {
        // JSON-Serialisierung
        var json = JsonConvert.SerializeObject(new { samples = batch }, new JsonSerializerSettings
        {
            DateFormatString = "yyyy-MM-dd'T'HH:mm:ss.fffZ",
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Ignore
        });

        // Gzip-Komprimierung
        using var content = await CreateGzipContent(json);

        // Upload
        using var response = await _httpClient.PostAsync(
            $"{_apiBaseUrl}/telemetry/sessions/{sessionId}/samples",
            content,
            cancellationToken
        );

        // The body was {"samples":[…]}, with DateTime values converted to UTC and written with
        // milliseconds and a Z suffix. A non-2xx reply fails this batch's task and, through
        // Task.WhenAll, the whole upload.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new Exception($"Sample batch upload failed (HTTP {response.StatusCode}): {error}");
        }
    }

    /// <summary>
    /// Erstelle gzip-komprimierten HTTP-Content
    /// Reduziert Upload-Größe
    /// </summary>
    private async Task<HttpContent> CreateGzipContent(string json)
    {
        var jsonBytes = Encoding.UTF8.GetBytes(json);

        using (var outputStream = new MemoryStream())
        {
            // The GZipStream must be closed before the buffer is read, because closing it writes
            // the last compressed block and the gzip footer.
            using (var gzipStream = new GZipStream(outputStream, CompressionLevel.Optimal))
            {
                await gzipStream.WriteAsync(jsonBytes, 0, jsonBytes.Length);
            }

            // ToArray still works after the MemoryStream was closed together with the GZipStream.
            var compressedBytes = outputStream.ToArray();
            double compressionRatio = (1 - (double)compressedBytes.Length / jsonBytes.Length) * 100;

            // Content-Type stays application/json, while Content-Encoding gzip tells the server to
            // decompress the body before parsing it.
            var content = new ByteArrayContent(compressedBytes)
            {
                Headers =
                {
                    ContentType = new MediaTypeHeaderValue("application/json"),
                    ContentEncoding = { "gzip" }
                }
            };

            return content;
        }
    }

    #region Response Models

    /// <summary>
    /// Data is pre-initialized, so a reply without "data" gives session id 0 and lap offset 0
    /// instead of null.
    /// </summary>
    private class SessionCreateResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("data")]
        public SessionCreateData Data { get; set; } = new();
    }

    private class SessionCreateData
    {
        [JsonProperty("session_id")]
        public int SessionId { get; set; }

        /// <summary>
        /// Added to each sample's LapNumber only when greater than zero.
        /// </summary>
        [JsonProperty("lap_offset")]
        public int LapOffset { get; set; }
    }

    #endregion
}

/// <summary>
/// Upload-Ergebnis mit Metriken
/// </summary>
public class UploadResult
{
    public bool Success { get; set; }
    public int SessionId { get; set; }
    public int TotalLaps { get; set; }
    public int TotalSamples { get; set; }
    public long DurationMs { get; set; }

    /// <summary>
    /// With SessionId 7, 3 laps, 12000 samples and 4520 ms, this gives "Session 7: 3 Laps, 12,000
    /// Samples in 4520ms (4.52s)" under an English culture; N0 and F2 follow the current culture.
    /// </summary>
    public override string ToString()
    {
        return $"Session {SessionId}: {TotalLaps} Laps, {TotalSamples:N0} Samples in {DurationMs}ms ({DurationMs / 1000.0:F2}s)";
    }
}
