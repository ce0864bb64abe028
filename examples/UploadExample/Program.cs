// The one short example: logs in, parses an .ibt file and uploads it, as a caller of the library does.
// dotnet run --project examples/UploadExample -- <api-base-url> <file.ibt> [<username> <password>]
using BralaRex.Services;

const string Usage = "Usage: UploadExample <api-base-url> <file.ibt> [<username> <password>]";
// Exit codes: 2 for wrong arguments or no login to use, 1 when the API is unreachable or refuses
// the login, and 0 after an upload or when the file was uploaded already.
if (args.Length < 2)
{
    Console.Error.WriteLine(Usage);
    return 2;
}
var (apiUrl, ibtPath) = (args[0], args[1]);

var credentials = new CredentialManager();
// Only a full username and password on the command line are used. With three arguments the third
// is ignored and the saved login is tried instead.
bool fromSavedLogin = args.Length < 4;
var (username, password) = !fromSavedLogin ? (args[2], args[3])
    : credentials.HasCredentials() ? credentials.LoadCredentials() : (null, null);
if (username == null || password == null)
{
    Console.Error.WriteLine($"No username and password given and no saved login.\n{Usage}");
    return 2;
}

var api = new ApiClient(apiUrl);
if (!await api.TestConnectionAsync())
{
    Console.WriteLine($"The web API at {apiUrl} is not reachable.");
    return 1;
}

var login = await api.LoginAsync(username, password);
if (!login.Success)
{
    Console.WriteLine($"Login failed: {login.Message}");
    // A saved login that the server refuses is deleted, so the next run does not try it again. A
    // refused login from the command line was never saved.
    if (fromSavedLogin)
        credentials.RemoveCredentials();
    return 1;
}
// Saving after every successful login lets later runs leave out the last two arguments.
credentials.SaveCredentials(username, password);
Console.WriteLine($"Logged in as {login.Name} ({login.Username}, user {login.UserId}){(fromSavedLogin ? " with the saved login" : "")}");

// A failure here only prints the server's message; the upload still goes ahead.
var database = await api.GetPostgresCredentialsAsync();
Console.WriteLine(database.Success
    ? $"PostgreSQL: {database.Host}:{database.Port}/{database.Database} as {database.Username}, expires {database.ExpiresAt}"
    : $"PostgreSQL credentials: {database.Message}");

var data = await new TelemetryParser().ParseIbtFileAsync(ibtPath,
    new ConsoleProgress<ParseProgress>(p => Console.WriteLine($"  parse {p.Percent,3}% {p.Stage}")));
Console.WriteLine($"{data.TrackName} ({data.TrackConfig}), {data.CarName}, {data.IracingDriverName}, {data.SessionType}: " +
    $"{data.Laps.Count} laps, {data.Samples.Count} samples");

// The duplicate check needs the file hash, so it can only run after the whole file has been
// parsed.
if (await api.CheckDuplicateAsync(data.IbtFileHash))
{
    Console.WriteLine($"{ibtPath} was uploaded already.");
    return 0;
}

var result = await new FastApiUploadService(apiUrl, login.Token!).UploadTelemetryAsync(data,
    new ConsoleProgress<double>(p => Console.WriteLine($"  upload {p,3:F0}%")));
Console.WriteLine(result);
return 0;

/// <summary>
/// Prints each report at once, in order, on the thread that makes it.
/// </summary>
class ConsoleProgress<T>(Action<T> print) : IProgress<T>
{
    /// <summary>
    /// The lock makes concurrent reports print one at a time, each call finishing before the next
    /// starts.
    /// </summary>
    public void Report(T value)
    {
        lock (this)
            print(value);
    }
}
