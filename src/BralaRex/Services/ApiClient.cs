/*
 * Wraps the app's calls to its web API. LoginAsync posts a username and password and, on success,
 * stores the returned token in _apiToken. TestConnectionAsync, GetPostgresCredentialsAsync and
 * CheckDuplicateAsync then send that token as a Bearer header, so LoginAsync must run first unless
 * the constructor already received a token. Login and credential failures come back as response
 * objects with Success false and a German user-facing Message instead of exceptions, while the two
 * boolean calls turn every failure into false.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BralaRex.Services;

/// <summary>
/// API Client for BralaRex
///
/// Handles authentication and credential retrieval from BRAVOFEN Web API
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Stored without a trailing slash so each endpoint path can be appended with its own leading
    /// slash.
    /// </summary>
    private readonly string _baseUrl;
    /// <summary>
    /// Starts as the constructor argument, which is empty by default. Only LoginAsync replaces it,
    /// and only when it receives a non-empty token, so a failed login leaves the previous token in
    /// place.
    /// </summary>
    private string? _apiToken;
    private readonly HttpClient _httpClient;

    public ApiClient(string baseUrl, string apiToken = "")
    {
        // For example, a base of ".../api/" becomes ".../api", so LoginAsync posts to
        // ".../api/auth/login" rather than to a path with a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _apiToken = apiToken;

        // Each ApiClient owns its own HttpClient, and the five-minute timeout applies to every
        // request it sends, the health check included.
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Login with BRAVOFEN username and password
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string username, string password)
    {
        try
        {
            // Serialized as {"username":…,"password":…,"device_name":"BralaRex"}, with the
            // anonymous type's property names used unchanged as JSON keys.
            var requestBody = new
            {
                username = username,
                password = password,
                device_name = "BralaRex"
            };

            var content = new StringContent(
                JsonConvert.SerializeObject(requestBody),
                Encoding.UTF8,
                "application/json"
            );

            var response = await _httpClient.PostAsync($"{_baseUrl}/auth/login", content);

            // A non-2xx reply is never treated as a login. Its body is parsed only to pick up the
            // server's message, so an empty body, a body without "message" and a non-JSON body all
            // end with the same generic text.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();

                try
                {
                    var errorResult = JsonConvert.DeserializeObject<LoginApiResponse>(errorContent);
                    return new LoginResponse
                    {
                        Success = false,
                        Message = errorResult?.Message ?? "Login fehlgeschlagen. Bitte prüfe deine Zugangsdaten."
                    };
                }
                catch
                {
                    // Reached when the error body cannot be deserialized as JSON.
                    return new LoginResponse
                    {
                        Success = false,
                        Message = "Login fehlgeschlagen. Bitte prüfe deine Zugangsdaten."
                    };
                }
            }

            var responseContent = await response.Content.ReadAsStringAsync();

            var result = JsonConvert.DeserializeObject<LoginApiResponse>(responseContent);

            // Success depends only on a non-empty token; the server's own "success" flag is not
            // checked, and a 2xx reply without a token counts as a failure.
            if (result != null && !string.IsNullOrEmpty(result.Token))
            {
                // Speichere API-Token
                _apiToken = result.Token;

                return new LoginResponse
                {
                    Success = true,
                    Token = result.Token,
                    UserId = result.UserId,
                    Username = result.Username,
                    Name = result.Name
                };
            }
            else
            {
                return new LoginResponse
                {
                    Success = false,
                    Message = "Ungültige Antwort vom Server"
                };
            }
        }
        catch (Exception ex)
        {
            // Any exception is turned into a failed LoginResponse carrying the exception text, so
            // LoginAsync does not throw. This covers network errors, the HttpClient timeout and
            // unparsable JSON in a 2xx body.
            return new LoginResponse
            {
                Success = false,
                Message = $"Verbindungsfehler: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Test API connection
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            // The token is attached only when one is set, so this check also works before login.
            // The result depends only on the status code; the body is never read.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/health");
            if (!string.IsNullOrEmpty(_apiToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);
            }
            var response = await _httpClient.SendAsync(request);

            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Get temporary PostgreSQL credentials
    /// </summary>
    public async Task<PostgresCredentialsResponse> GetPostgresCredentialsAsync()
    {
        try
        {
            // Verwende Bearer-Token für Authentication
            var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/auth/postgres-credentials");
            // Unlike the health check, this sets the header even when no token has been set.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);

            var response = await _httpClient.SendAsync(request);

            // Every non-2xx status yields the same fixed message, whatever the server returned.
            if (!response.IsSuccessStatusCode)
            {
                await response.Content.ReadAsStringAsync();
                return new PostgresCredentialsResponse
                {
                    Success = false,
                    Message = "Fehler beim Abrufen der Datenbank-Credentials"
                };
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<PostgresCredentialsApiResponse>(responseContent);

            // Both the server's "success" flag and a "credentials" object are required. ExpiresAt
            // is passed on as the raw string from the server, without parsing.
            if (result != null && result.Success && result.Credentials != null)
            {
                return new PostgresCredentialsResponse
                {
                    Success = true,
                    Host = result.Credentials.Host,
                    Port = result.Credentials.Port,
                    Database = result.Credentials.Database,
                    Username = result.Credentials.Username,
                    Password = result.Credentials.Password,
                    ExpiresAt = result.ExpiresAt
                };
            }
            else
            {
                return new PostgresCredentialsResponse
                {
                    Success = false,
                    Message = "Ungültige Antwort vom Server"
                };
            }
        }
        catch (Exception ex)
        {
            return new PostgresCredentialsResponse
            {
                Success = false,
                Message = $"Verbindungsfehler: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Check if a telemetry file has already been uploaded (by hash)
    /// </summary>
    /// <param name="fileHash">SHA256 hash of the file to check</param>
    /// <returns>True if file already exists in database</returns>
    public async Task<bool> CheckDuplicateAsync(string fileHash)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/telemetry/check-duplicate");
            // The body is {"file_hash": …}, with the hash sent exactly as the caller gave it.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);

            var requestBody = new { file_hash = fileHash };
            var json = JsonConvert.SerializeObject(requestBody);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                // If endpoint doesn't exist or error, assume no duplicate (safe fallback)
                return false;
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<DuplicateCheckResponse>(responseContent);

            // A null result and a reply without "exists" both give false, because the bool
            // defaults to false.
            return result?.Exists ?? false;
        }
        catch (Exception)
        {
            // On error, assume no duplicate (safe fallback - will still try to upload)
            return false;
        }
    }

    #region Response Models

    /// <summary>
    /// Used for both the success and the error bodies of LoginAsync; only Message is read from
    /// error bodies.
    /// </summary>
    private class LoginApiResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("token")]
        public string? Token { get; set; }

        /// <summary>
        /// Non-nullable, so a reply without "user_id" leaves it at 0.
        /// </summary>
        [JsonProperty("user_id")]
        public int UserId { get; set; }

        [JsonProperty("username")]
        public string? Username { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }
    }

    private class PostgresCredentialsApiResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("credentials")]
        public PostgresCredentials? Credentials { get; set; }

        [JsonProperty("expires_at")]
        public string? ExpiresAt { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// The string properties start as empty strings, so fields missing from the JSON reach callers
    /// as "" rather than null.
    /// </summary>
    private class PostgresCredentials
    {
        [JsonProperty("host")]
        public string Host { get; set; } = "";

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("database")]
        public string Database { get; set; } = "";

        [JsonProperty("username")]
        public string Username { get; set; } = "";

        [JsonProperty("password")]
        public string Password { get; set; } = "";
    }

    private class DuplicateCheckResponse
    {
        [JsonProperty("exists")]
        public bool Exists { get; set; }
    }

    #endregion
}

/// <summary>
/// Login Response Model (Public)
/// </summary>
public class LoginResponse
{
    /// <summary>
    /// On success, Token, UserId, Username and Name are filled and Message stays null; on failure,
    /// only Message is set.
    /// </summary>
    public bool Success { get; set; }
    public string? Token { get; set; }
    public int UserId { get; set; }
    public string? Username { get; set; }
    public string? Name { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// PostgreSQL Credentials Response Model
/// </summary>
public class PostgresCredentialsResponse
{
    /// <summary>
    /// When Success is false, the connection fields keep their defaults: empty strings and port 0.
    /// </summary>
    public bool Success { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Database { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string? ExpiresAt { get; set; }
    public string? Message { get; set; }
}
