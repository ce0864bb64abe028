/*
 * Runs ApiClient and FastApiUploadService against WebApiHost's in-memory web API, which
 * WebApiFixture starts once for the class on a free loopback port. The tests cover login, the
 * connection test, PostgreSQL credentials, the duplicate check, batched uploads that continue the
 * lap numbers of an earlier upload with the same session identifier, and a refused session
 * creation. All tests share one server and its stored sessions, so they use fresh GUIDs for hashes
 * and identifiers.
 */
using System.Net;
using System.Net.Sockets;
using BralaRex.Models;
using BralaRex.Services;
using Microsoft.AspNetCore.Builder;

namespace BralaRex.Tests;

/// <summary>
/// Starts the web API stand-in on a free loopback port for the tests of one class.
/// </summary>
public sealed class WebApiFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system choose a free port. Url is read in the tests, after InitializeAsync
    /// has started the app.
    /// </summary>
    public WebApplication App { get; } = WebApiHost.Create(new[] { "--urls", "http://127.0.0.1:0" });
    public string Url => App.Urls.First();
    public Task InitializeAsync() => App.StartAsync();
    public Task DisposeAsync() => App.DisposeAsync().AsTask();
}

public class WebApiTests(WebApiFixture server) : IClassFixture<WebApiFixture>
{
    private async Task<string> LoginAsync()
    {
        // This relies on the demo user being listed in the server's Users settings, as user 1
        // named Demo Driver.
        var login = await new ApiClient(server.Url).LoginAsync("demo", "demo-password");
        return login.Token!;
    }

    /// <summary>
    /// Samples spread over laps 1 to 3.
    /// </summary>
    private static TelemetrySessionData Session(string identifier, int samples) => new()
    {
        IbtFileHash = Guid.NewGuid().ToString("N"),
        SessionIdentifier = identifier,
        Laps = { new LapData { LapNumber = 1, LapTime = 90000 }, new LapData { LapNumber = 2, LapTime = 89000 } },
        Samples = Enumerable.Range(0, samples).Select(i => new SampleData { LapNumber = 1 + i * 3 / samples, SessionTime = i / 60.0 }).ToList()
    };

    [Fact]
    public async Task LoginFillsTokenAndUserOrGivesTheServersMessage()
    {
        var ok = await new ApiClient(server.Url).LoginAsync("demo", "demo-password");
        Assert.True(ok.Success);
        Assert.False(string.IsNullOrEmpty(ok.Token));
        Assert.Equal((1, "demo", "Demo Driver"), (ok.UserId, ok.Username, ok.Name));

        var wrong = await new ApiClient(server.Url).LoginAsync("demo", "wrong");
        Assert.False(wrong.Success);
        Assert.Null(wrong.Token);
        Assert.Equal("Invalid username or password", wrong.Message);
    }

    [Fact]
    public async Task TestConnectionIsTrueOnlyWhereTheServerListens()
    {
        // Binding port 0 and stopping the listener at once yields a loopback port with nothing
        // listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Assert.True(await new ApiClient(server.Url).TestConnectionAsync());
        Assert.False(await new ApiClient($"http://127.0.0.1:{closedPort}").TestConnectionAsync());
    }

    [Fact]
    public async Task PostgresCredentialsComeAfterLoginOnly()
    {
        var api = new ApiClient(server.Url);
        // Without a token the server answers 401, which is expected to give Success false.
        Assert.False((await api.GetPostgresCredentialsAsync()).Success);

        await api.LoginAsync("demo", "demo-password");
        var credentials = await api.GetPostgresCredentialsAsync();

        Assert.True(credentials.Success);
        Assert.Equal(("localhost", 5432, "telemetry", "demo"), (credentials.Host, credentials.Port, credentials.Database, credentials.Username));
        Assert.False(string.IsNullOrEmpty(credentials.Password));
        Assert.True(DateTime.Parse(credentials.ExpiresAt!).ToUniversalTime() > DateTime.UtcNow);
    }

    [Fact]
    public async Task DuplicateIsFoundOnceTheSessionWasUploaded()
    {
        var token = await LoginAsync();
        var api = new ApiClient(server.Url, token);
        var data = Session(Guid.NewGuid().ToString(), 10);

        // The hash is stored when the session is created, so it is found only after the upload.
        Assert.False(await api.CheckDuplicateAsync(data.IbtFileHash));
        await new FastApiUploadService(server.Url, token).UploadTelemetryAsync(data);
        Assert.True(await api.CheckDuplicateAsync(data.IbtFileHash));
    }

    [Fact]
    public async Task UploadSendsEveryBatchAndContinuesLapsOfTheSameSession()
    {
        var upload = new FastApiUploadService(server.Url, await LoginAsync());
        var identifier = Guid.NewGuid().ToString();
        var progress = new Recorder<double>();

        // With 12,001 samples the lap numbers, 1 + i * 3 / 12001 in integer division, run from 1
        // to 3. TotalLaps counts the two LapData entries.
        var first = await upload.UploadTelemetryAsync(Session(identifier, 12_001), progress);

        Assert.True(first.Success);
        Assert.Equal((12_001, 2), (first.TotalSamples, first.TotalLaps));
        Assert.Equal(100, progress.Reports.Last());

        var again = Session(identifier, 30);
        // The server answers with lap_offset 3, the highest lap stored for this identifier. The
        // service is expected to shift these samples' laps 1 to 3 to 4 to 6 in the same objects,
        // which is why the check below reads them from again.
        var second = await upload.UploadTelemetryAsync(again);

        // Every creation gets a new session id, even when the identifier repeats.
        Assert.NotEqual(first.SessionId, second.SessionId);
        Assert.Equal((4, 6), (again.Samples.Min(s => s.LapNumber), again.Samples.Max(s => s.LapNumber)));
    }

    [Fact]
    public async Task RefusedSessionCreationThrows()
    {
        var upload = new FastApiUploadService(server.Url, "not-a-token");

        // The bad token makes session creation answer 401, which is expected to surface as a plain
        // Exception naming the status.
        var error = await Assert.ThrowsAsync<Exception>(() => upload.UploadTelemetryAsync(Session("refused", 10)));
        Assert.Contains("Session creation failed (HTTP Unauthorized)", error.Message);
    }
}
