// Stand-in for the web API that ApiClient and FastApiUploadService call: login against the users in
// appsettings.json, health, temporary PostgreSQL credentials, duplicate check and the gzip'd session
// and sample upload, with everything kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

WebApiHost.Create(args).Run();

public record UserSetting(string Username, string Password, int UserId, string Name);

public record LoginRequest(string? Username, string? Password);

public class StoredSession(int id, string? identifier, string? fileHash, int laps)
{
    public int Id { get; } = id;
    public string? Identifier { get; } = identifier;
    public string? FileHash { get; } = fileHash;
    public int Laps { get; } = laps;
    public List<JsonNode?> Samples { get; } = new();

    public IEnumerable<int> SampleLaps => Samples.Select(s => (int?)s?["lap_number"] ?? 0);

    public override string ToString() => Samples.Count == 0
        ? $"session {Id}: {Laps} laps, 0 samples"
        : $"session {Id}: {Laps} laps, {Samples.Count} samples, laps {SampleLaps.Min()}-{SampleLaps.Max()}";
}

public static class WebApiHost
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddRequestDecompression();
        var app = builder.Build();
        app.UseRequestDecompression();

        var users = app.Configuration.GetSection("Users").Get<List<UserSetting>>() ?? new();
        var postgres = app.Configuration.GetSection("Postgres");
        var tokens = new ConcurrentDictionary<string, UserSetting>();
        var sessions = new List<StoredSession>();

        UserSetting? Caller(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && tokens.TryGetValue(header["Bearer ".Length..], out var user) ? user : null;
        }
        IResult Unauthorized() => Results.Json(new { success = false, message = "Not authenticated" }, statusCode: 401);

        app.MapPost("/auth/login", (LoginRequest login) =>
        {
            var user = users.FirstOrDefault(u => u.Username == login.Username && u.Password == login.Password);
            if (user == null)
                return Results.Json(new { success = false, message = "Invalid username or password" }, statusCode: 401);
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            tokens[token] = user;
            return Results.Ok(new { success = true, token, user_id = user.UserId, username = user.Username, name = user.Name });
        });

        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

        app.MapGet("/auth/postgres-credentials", (HttpRequest request) =>
        {
            var user = Caller(request);
            if (user == null)
                return Unauthorized();
            var credentials = new
            {
                host = postgres["Host"],
                port = postgres.GetValue<int>("Port"),
                database = postgres["Database"],
                username = user.Username,
                password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18))
            };
            return Results.Ok(new { success = true, credentials, expires_at = DateTime.UtcNow.AddHours(1).ToString("o") });
        });

        app.MapPost("/telemetry/check-duplicate", (HttpRequest request, JsonObject body) =>
        {
            if (Caller(request) == null)
                return Unauthorized();
            var hash = (string?)body["file_hash"];
            lock (sessions)
                return Results.Ok(new { exists = sessions.Any(s => s.FileHash == hash) });
        });

        app.MapPost("/telemetry/sessions", (HttpRequest request, JsonObject body) =>
        {
            if (Caller(request) == null)
                return Unauthorized();
            var identifier = (string?)body["session_identifier"];
            lock (sessions)
            {
                int lapOffset = sessions.Where(s => s.Identifier == identifier)
                    .SelectMany(s => s.SampleLaps).DefaultIfEmpty(0).Max();
                var session = new StoredSession(sessions.Count + 1, identifier, (string?)body["ibt_file_hash"], (body["laps"] as JsonArray)?.Count ?? 0);
                sessions.Add(session);
                Console.WriteLine(session);
                return Results.Ok(new { success = true, data = new { session_id = session.Id, lap_offset = lapOffset } });
            }
        });

        app.MapPost("/telemetry/sessions/{id:int}/samples", (HttpRequest request, int id, JsonObject body) =>
        {
            if (Caller(request) == null)
                return Unauthorized();
            var samples = (body["samples"] as JsonArray)?.Select(s => s?.DeepClone()).ToList() ?? new();
            lock (sessions)
            {
                var session = sessions.FirstOrDefault(s => s.Id == id);
                if (session == null)
                    return Results.NotFound(new { success = false, message = $"Session {id} not found" });
                session.Samples.AddRange(samples);
                Console.WriteLine(session);
                return Results.Ok(new { success = true, inserted = samples.Count });
            }
        });

        return app;
    }
}
