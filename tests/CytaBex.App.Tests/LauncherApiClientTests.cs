/*
 * Exercises LauncherApiClient against FakeApi and checks both sides of each exchange. On the way
 * out it checks the method, path and exact JSON body; on the way back it checks how each queued
 * answer fills the result DTOs. The cases cover the update manifest, null for an empty or
 * unreachable API, the Discord start-then-poll flow, session refresh, and registration followed by
 * login.
 */
using CytaBex.App;
using Xunit;

public class LauncherApiClientTests
{
    [Fact]
    public async Task TheUpdateManifestIsReadWithItsPreLauncherFiles()
    {
        using var api = new FakeApi((200, """
            {"code":0,"latestVersion":"1.2.0","minimumSupportedVersion":"1.1.0","mandatory":true,
             "url":"/downloads/CytaBex.App.exe","sha256":"ab12","size":42,"publishedAt":1767225600000,
             "manifestSignature":"c2ln","updaterVersion":"7",
             "preLauncherFiles":[{"target":"LauncherUpdater.exe","url":"/downloads/LauncherUpdater.exe","sha256":"cd34"}],
             "preLauncherFile":{"target":"LauncherUpdater.dll","url":"/downloads/LauncherUpdater.dll","sha256":"ef56"}}
            """));

        // The trailing slash on the base checks the trim, which still gives the single-slash path
        // /api/launcher/update/manifest.
        var manifest = await new LauncherApiClient(api.BaseUrl + "/").GetUpdateManifestAsync();

        Assert.Equal(("GET", "/api/launcher/update/manifest"), (api.Requests[0].Method, api.Requests[0].Path));
        Assert.NotNull(manifest);
        Assert.Equal(("1.2.0", "1.1.0", true, "ab12", 42L), (manifest.LatestVersion, manifest.MinimumSupportedVersion, manifest.Mandatory, manifest.Sha256, manifest.Size));
        Assert.Equal((1767225600000L, "c2ln", "7", "/downloads/CytaBex.App.exe"), (manifest.PublishedAt, manifest.ManifestSignature, manifest.UpdaterVersion, manifest.Url));
        // The list and the single preLauncherFile each come from their own key and are checked
        // side by side.
        var file = Assert.Single(manifest.PreLauncherFiles!);
        Assert.Equal(("LauncherUpdater.exe", "/downloads/LauncherUpdater.exe", "cd34"), (file.Target, file.Url, file.Sha256));
        Assert.Equal("LauncherUpdater.dll", manifest.PreLauncherFile!.Target);
    }

    [Fact]
    public async Task AnEmptyAnswerOrAnUnreachableApiGivesNoManifest()
    {
        // A 200 answer with an empty body must give null, not a parse error.
        using (var api = new FakeApi((200, "")))
        {
            Assert.Null(await new LauncherApiClient(api.BaseUrl).GetUpdateManifestAsync());
        }

        // Disposing the listener before the call leaves the port unanswered, so the request fails
        // and GetUpdateManifestAsync turns the failure into null.
        var gone = new FakeApi();
        gone.Dispose();
        Assert.Null(await new LauncherApiClient(gone.BaseUrl).GetUpdateManifestAsync());
    }

    [Fact]
    public async Task DiscordSignInStartsAFlowAndPollsUntilItIsFinished()
    {
        // Four answers for four calls: the providers, the flow start, a poll that is still
        // pending, then a finished poll.
        using var api = new FakeApi(
            (200, """{"code":0,"providers":[{"id":"discord","enabled":true}]}"""),
            (200, """{"code":0,"authUrl":"https://discord.example/authorize","flowId":"flow-1"}"""),
            (202, """{"code":102,"message":"pending"}"""),
            (200, """
                {"code":0,"username":"ana","session":{"token":"tok","expiresAt":1767225600000},
                 "game":{"login":"ana#1","password":"pw","tokenTtlMs":60000}}
                """));
        var client = new LauncherApiClient(api.BaseUrl);

        var providers = await client.GetSocialProvidersAsync();
        var start = await client.DiscordStartAsync("https://peltatix.example/api/launcher/auth/discord/web-callback", "challenge", "S256");
        var pending = await client.DiscordPollAsync(start!.FlowId!, "verifier", CancellationToken.None);
        var done = await client.DiscordPollAsync(start.FlowId!, "verifier", CancellationToken.None);

        Assert.Equal(("discord", true), (providers!.Providers![0].Id, providers.Providers[0].Enabled));
        Assert.Equal(("https://discord.example/authorize", "flow-1"), (start.AuthUrl, start.FlowId));
        // The pending answer carries status 202, yet it still comes back as a DTO because the
        // client ignores the status; Code 102 is all the caller sees.
        Assert.Equal(102, pending!.Code);
        Assert.Equal(("ana", "tok", 1767225600000L), (done!.Username, done.Session!.Token, done.Session.ExpiresAt));
        Assert.Equal(("ana#1", "pw", 60000L), (done.Game!.Login, done.Game.Password, done.Game.TokenTtlMs));
        Assert.Equal("/api/launcher/auth/social/providers", api.Requests[0].Path);
        Assert.Equal(("POST", "/api/launcher/auth/discord/start"), (api.Requests[1].Method, api.Requests[1].Path));
        Assert.Contains("\"codeChallenge\":\"challenge\"", api.Requests[1].Body);
        Assert.Contains("\"codeChallengeMethod\":\"S256\"", api.Requests[1].Body);
        // Index 3 is the second poll; both polls send the same flowId and verifier.
        Assert.Equal("/api/launcher/auth/discord/poll", api.Requests[3].Path);
        // The exact body match fixes the camelCase names and the property order of the anonymous
        // object.
        Assert.Equal("""{"flowId":"flow-1","codeVerifier":"verifier"}""", api.Requests[3].Body);
    }

    [Fact]
    public async Task ASavedSessionIsRefreshedIntoSessionAndGame()
    {
        using var api = new FakeApi((200, """
            {"code":0,"username":"ana","session":{"token":"tok2","expiresAt":5},"game":{"login":"ana#1","password":"pw","tokenTtlMs":7}}
            """));

        var refresh = await new LauncherApiClient(api.BaseUrl).RefreshSessionAsync("tok1");

        // The recorded request is compared as a whole tuple: method, path, and the exact body
        // {"sessionToken":"tok1"}.
        Assert.Equal(("POST", "/api/launcher/auth/refresh", """{"sessionToken":"tok1"}"""), api.Requests[0]);
        Assert.Equal(("tok2", 5L, "ana#1", 7L), (refresh!.Session!.Token, refresh.Session.ExpiresAt, refresh.Game!.Login, refresh.Game.TokenTtlMs));
    }

    [Fact]
    public async Task RegistrationIsFollowedBySignIn()
    {
        // The 409 answer still produces a DTO carrying Code 3 and its message, because the body is
        // read whatever the status; the last answer omits fields, which simply take their
        // defaults.
        using var api = new FakeApi(
            (409, """{"code":3,"message":"Username taken"}"""),
            (200, """{"code":0}"""),
            (200, """{"code":0,"username":"ana","session":{"token":"tok"},"game":{"login":"ana#1"}}"""));
        var client = new LauncherApiClient(api.BaseUrl);

        var taken = await client.RegisterAsync("ana", "ana@example.com", "secret");
        var registered = await client.RegisterAsync("ana", "ana@example.com", "secret");
        var login = await client.LoginAsync("ana", "secret");

        Assert.Equal((3, "Username taken"), (taken!.Code, taken.Message));
        Assert.Equal(0, registered!.Code);
        Assert.Equal("tok", login!.Session!.Token);
        // Requests[1] is the second, successful register call; its body is compared exactly,
        // password included.
        Assert.Equal(("POST", "/api/launcher/auth/register", """{"username":"ana","email":"ana@example.com","password":"secret"}"""), api.Requests[1]);
        Assert.Equal(("POST", "/api/launcher/auth/login", """{"username":"ana","password":"secret"}"""), api.Requests[2]);
    }
}
