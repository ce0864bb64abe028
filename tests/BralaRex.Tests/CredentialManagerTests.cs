/*
 * Checks that a login saved through CredentialManager loads back until it is removed. It also
 * checks that a save with an empty username or password leaves the stored login as it was, and
 * that a stored password whose protected bytes were altered still counts as saved but loads as
 * (null, null). xUnit makes a new instance for each test, so every test gets its own config folder
 * and restores the variable afterwards.
 */
using System.Text.Json.Nodes;
using BralaRex.Services;

namespace BralaRex.Tests;

/// <summary>
/// Points the registry and DPAPI stand-ins' store at a temporary folder, so the user's own is untouched.
/// The config folder does not exist yet, as on a new machine.
/// </summary>
public class CredentialManagerTests : IDisposable
{
    private readonly string _config = Directory.CreateTempSubdirectory("bralarex-config-").FullName;
    private readonly string? _previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// This is built by a field initializer, so it exists before the constructor sets
    /// XDG_CONFIG_HOME. The tests work only if the store folder is looked up on each call.
    /// </summary>
    private readonly CredentialManager _credentials = new();

    public CredentialManagerTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_config, "config"));

    public void Dispose()
    {
        // Restoring a null previous value removes the variable again.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfig);
        Directory.Delete(_config, true);
    }

    [Fact]
    public void SavedLoginLoadsBackUntilRemoved()
    {
        Assert.False(_credentials.HasCredentials());

        _credentials.SaveCredentials("demo", "pässword");
        Assert.True(_credentials.HasCredentials());
        Assert.Equal(("demo", "pässword"), _credentials.LoadCredentials());

        _credentials.RemoveCredentials();
        Assert.False(_credentials.HasCredentials());
        Assert.Equal((null, null), _credentials.LoadCredentials());
    }

    [Fact]
    public void EmptyUsernameOrPasswordLeavesTheSavedLogin()
    {
        _credentials.SaveCredentials("demo", "secret");

        _credentials.SaveCredentials("", "other");
        _credentials.SaveCredentials("other", "");

        Assert.Equal(("demo", "secret"), _credentials.LoadCredentials());
    }

    [Fact]
    public void DamagedPasswordCountsAsSavedButDoesNotLoad()
    {
        _credentials.SaveCredentials("demo", "secret");
        var file = Path.Combine(_config, "config", "WindowsHost", "HKEY_CURRENT_USER", "Software", "BravofenTelemetry", "values.json");
        var values = JsonNode.Parse(File.ReadAllText(file))!;
        var stored = Convert.FromBase64String((string)values["EncryptedPassword"]!);
        // Flipping one bit of the protected bytes, here in the last one, makes the authenticated
        // decryption fail.
        stored[^1] ^= 1;
        values["EncryptedPassword"] = Convert.ToBase64String(stored);
        File.WriteAllText(file, values.ToJsonString());

        Assert.True(_credentials.HasCredentials());
        Assert.Equal((null, null), _credentials.LoadCredentials());
    }
}
