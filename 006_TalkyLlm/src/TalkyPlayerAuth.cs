/*
 * Obtains player credentials for a server. An explicit token wins, then a per-server JSON cache
 * file, then a players/install call whose reply is written to that cache.
 * ProveDeviceCredentialAsync checks the credentials by fetching billing status, and clears the
 * cache and installs again once after a 401. DropStaleEnvironmentTokenAsync checks the
 * TALKY_PLAYER_TOKEN environment variable the same way. The cache file is named from the first 32
 * characters of Hashing.Sha256Hex of the server URL, so each URL string gets its own file.
 */
using System.Text.Json;
using TalkyLlm.Internal;
using System.IO;

namespace TalkyLlm;

public sealed class TalkyPlayerCredentials(string playerId, string playerToken)
{ public string PlayerId { get; } = playerId; public string PlayerToken { get; } = playerToken; }
public sealed class TalkyDeviceCredential(TalkyPlayerCredentials credentials, TalkyBillingStatus status)
{ public TalkyPlayerCredentials Credentials { get; } = credentials; public TalkyBillingStatus Status { get; } = status; }
public static class TalkyPlayerAuth
{
    public static async Task<TalkyPlayerCredentials> LoadOrInstallAsync(string serverUrl, TalkyContext context, string? explicitToken = null,
        ITalkyLlmTransport? transport = null, CancellationToken cancellationToken = default)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        // An explicit token gives credentials with an empty player id and skips both the cache and
        // the install call.
        if (!string.IsNullOrWhiteSpace(explicitToken)) return new TalkyPlayerCredentials(string.Empty, explicitToken);
        var path = CachePath(serverUrl); var cached = Load(path);
        if (cached != null) return cached;
        // DisposeTransport is true only when no transport was passed, so a caller's transport
        // outlives this short-lived client.
        using var client = new TalkyLlmClient(new TalkyLlmClientOptions(serverUrl) { Transport = transport, DisposeTransport = transport == null });
        // A new GUID in N format, 32 hex digits without hyphens, serves as the request id.
        var response = await client.InstallAsync(new TalkyInstallRequest { RequestId = Guid.NewGuid().ToString("N"), Context = context }, cancellationToken).ConfigureAwait(false);
        var credentials = new TalkyPlayerCredentials(response.PlayerId, response.PlayerToken);
        // A failed cache write is ignored only for IO and permission errors. The credentials are
        // still returned, and the next call with an empty cache installs again.
        try { Save(path, serverUrl, context, credentials); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return credentials;
    }

    public static async Task<TalkyDeviceCredential?> ProveDeviceCredentialAsync(string serverUrl, TalkyContext context,
        ITalkyLlmTransport? transport = null, CancellationToken cancellationToken = default)
    {
        // There are at most two attempts. A 401 on the first deletes the cache file so the second
        // installs a new player, and two 401s end in null. Other exceptions propagate.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var creds = await LoadOrInstallAsync(serverUrl, context, transport: transport, cancellationToken: cancellationToken).ConfigureAwait(false);
            using var client = new TalkyLlmClient(new TalkyLlmClientOptions(serverUrl) { BearerToken = creds.PlayerToken, Transport = transport, DisposeTransport = transport == null });
            try
            {
                var status = await client.GetBillingStatusAsync(cancellationToken).ConfigureAwait(false);
                return new TalkyDeviceCredential(creds, status);
            }
            catch (TalkyLlmException exception) when (exception.StatusCode == 401) { Clear(serverUrl); }
        }
        return null;
    }

    public static async Task DropStaleEnvironmentTokenAsync(string serverUrl, CancellationToken cancellationToken = default)
    {
        var token = TalkyEnvironment.Get("TALKY_PLAYER_TOKEN")?.Trim();
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(token)) return;
        try
        {
            // No transport is set, so this client creates and disposes its own. Any failure other
            // than a 401 leaves the variable unchanged.
            using var client = new TalkyLlmClient(new TalkyLlmClientOptions(serverUrl) { BearerToken = token });
            await client.GetBillingStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TalkyLlmException exception) when (exception.StatusCode == 401)
        {
            // Clearing this prevents later calls from retrying the same dead token.
            Environment.SetEnvironmentVariable("TALKY_PLAYER_TOKEN", "");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Deletes this server's cache file if it exists, swallowing IO and permission errors.
    /// </summary>
    public static void Clear(string serverUrl)
    {
        try { var path = CachePath(serverUrl); if (File.Exists(path)) File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Returns null for a missing, unreadable or malformed file, or one whose player_token is
    /// blank. A missing player_id becomes empty.
    /// </summary>
    private static TalkyPlayerCredentials? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var token = JsonRead.StringProperty(root, "player_token");
            var id = JsonRead.StringProperty(root, "player_id");
            return string.IsNullOrWhiteSpace(token) ? null : new TalkyPlayerCredentials(id ?? string.Empty, token);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Creates the cache directory if needed and writes the version, server URL, shell id, player
    /// id and token. Load reads back only the token and id.
    /// </summary>
    private static void Save(string path, string serverUrl, TalkyContext context, TalkyPlayerCredentials creds)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var json = Internal.Json.Write(writer =>
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WriteString("server_url", serverUrl);
            writer.WriteString("shell_id", context.ShellId);
            writer.WriteString("player_id", creds.PlayerId);
            writer.WriteString("player_token", creds.PlayerToken);
            writer.WriteEndObject();
        });
        File.WriteAllText(path, json);
    }
    private static string CachePath(string serverUrl)
        => Path.Combine(TalkyEnvironment.CacheDir("players"), Hash(serverUrl) + ".json");
    private static string Hash(string value)
        => Hashing.Sha256Hex(value)[..32];
}
