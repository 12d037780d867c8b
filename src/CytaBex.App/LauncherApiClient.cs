/*
 * Wraps each launcher endpoint as a typed call that funnels into SendAsync. SendAsync builds the
 * URL from the trimmed base, sends an optional anonymous body as camelCase JSON, and deserializes
 * whatever body comes back into the requested result type. Status codes are never checked, so an
 * error answer such as a 409 still yields its DTO with the server's Code and Message. Only the
 * manifest call turns transport, timeout and parse failures into null; the other calls let them
 * reach the caller.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CytaBex.App;

/// <summary>
/// The launcher API: JSON over HTTP under {base}/launcher/. An answer's body is read whatever its
/// status code, an empty body gives null, and a network failure throws.
/// </summary>
public sealed class LauncherApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so keys like latestVersion
    /// fill LatestVersion and anonymous bodies go out as {"sessionToken":...}.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new();
    private readonly string _baseUrl;

    public LauncherApiClient(string baseUrl)
    {
        // Trimming the trailing slash makes both "…/api" and "…/api/" give exactly one slash
        // before launcher/.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Its caller treats null as "could not verify the version" and has no catch, so an unreachable
    /// API gives null here rather than an exception.
    /// </summary>
    public async Task<LauncherUpdateManifestResultDto?> GetUpdateManifestAsync()
    {
        try
        {
            return await SendAsync<LauncherUpdateManifestResultDto>(HttpMethod.Get, "update/manifest", null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only these three exception types become null; TaskCanceledException here comes from
            // an HttpClient timeout, since no token is passed, and any other exception still
            // escapes.
            return null;
        }
    }

    public Task<LauncherAuthResultDto?> RefreshSessionAsync(string sessionToken) =>
        SendAsync<LauncherAuthResultDto>(HttpMethod.Post, "auth/refresh", new { sessionToken }, CancellationToken.None);

    public Task<LauncherSocialProvidersResultDto?> GetSocialProvidersAsync() =>
        SendAsync<LauncherSocialProvidersResultDto>(HttpMethod.Get, "auth/social/providers", null, CancellationToken.None);

    public Task<LauncherApiResultDto?> RegisterAsync(string username, string email, string password) =>
        SendAsync<LauncherApiResultDto>(HttpMethod.Post, "auth/register", new { username, email, password }, CancellationToken.None);

    public Task<LauncherAuthResultDto?> LoginAsync(string username, string password) =>
        SendAsync<LauncherAuthResultDto>(HttpMethod.Post, "auth/login", new { username, password }, CancellationToken.None);

    public Task<LauncherDiscordStartResultDto?> DiscordStartAsync(string redirectUri, string codeChallenge, string codeChallengeMethod) =>
        SendAsync<LauncherDiscordStartResultDto>(
            HttpMethod.Post,
            "auth/discord/start",
            new { redirectUri, codeChallenge, codeChallengeMethod },
            CancellationToken.None);

    /// <summary>
    /// This is the only call that takes a token, so a caller can cancel a poll mid-request.
    /// </summary>
    public Task<LauncherAuthResultDto?> DiscordPollAsync(string flowId, string codeVerifier, CancellationToken cancellationToken) =>
        SendAsync<LauncherAuthResultDto>(HttpMethod.Post, "auth/discord/poll", new { flowId, codeVerifier }, cancellationToken);

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
        where T : class
    {
        using var request = new HttpRequestMessage(method, _baseUrl + "/launcher/" + path);
        if (body is not null)
        {
            // Passing the runtime type makes the anonymous type's own properties the JSON fields,
            // in their declared order.
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        using var response = await _http.SendAsync(request, cancellationToken);
        // The body is read whatever the status, which is how a non-success answer still reaches
        // the caller as a DTO.
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // A whitespace-only body counts as empty and gives null, while malformed JSON throws
        // JsonException.
        return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, JsonOptions);
    }
}
