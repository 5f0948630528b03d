/*
 * Each test starts its own RunningServer and drives it through server.Client, so no state carries
 * over between tests. Release pages and the update check read only what Publish writes under
 * server.StorageRoot, which lets a test request a route before and after Publish and see both the
 * empty and the published catalog. Mail the server sends, such as a sign-in link or a contact
 * message, is only visible in server.Log, so WaitForLogAsync polls the log for it. Waitlist and
 * funnel posts are checked by reading the files the server leaves under the storage root.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VellaTor.Server.Tests;

/// <summary>
/// The public site: the download, install and release pages and /update/check from the release
/// catalog (releases/ under the storage root, the artifact in downloads/), the pages an e-mailed
/// sign-in link, an invite and a share link open (web/ beside the binaries), and the waitlist,
/// contact and funnel posts.
/// </summary>
public sealed class PublicSiteRouteTests
{
    /// <summary>
    /// The one release Publish writes; page text, the artifact file name and the expected update
    /// URLs are all built from this constant, so changing it keeps them consistent.
    /// </summary>
    private const string Version = "9.4.0";

    [Fact]
    public async Task The_release_pages_show_the_published_release()
    {
        await using var server = await RunningServer.StartAsync();
        // Requested before Publish, while releases/ does not exist yet; the assertion below
        // expects 503 for this request.
        using var before = await server.Client.GetAsync("/download");
        // Publish writes to disk while the server is already running, so the assertions after it
        // can only pass if the catalog is read after start.
        Publish(server.StorageRoot);

        // The assertion reads the final request URI, which differs from "/" only if the client
        // followed a redirect to /download.
        using var home = await server.Client.GetAsync("/");
        var pages = new Dictionary<string, string>();
        // GetStringAsync throws on a non-success status, so every listed path must also answer
        // with a success code, not just contain the version.
        foreach (var path in new[] { "/download", "/install/linux-x64", "/releases/", $"/releases/{Version}/", "/releases/feed.xml", "/sitemap.xml", "/changelog" })
            pages[path] = await server.Client.GetStringAsync(path);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, before.StatusCode);
        Assert.Equal("/download", home.RequestMessage!.RequestUri!.AbsolutePath);
        // Only the presence of the version string is checked on each page, not its layout.
        Assert.All(pages, page => Assert.Contains(Version, page.Value));
    }

    [Fact]
    public async Task The_download_page_offers_an_Intel_Mac_the_Intel_build()
    {
        await using var server = await RunningServer.StartAsync();
        Publish(server.StorageRoot);
        // The Safari user agent below names an Intel Mac. Publish only lists linux-x64, so the
        // expected macOS (Intel) button carries the btn-disabled class while still showing the
        // version.
        using var request = new HttpRequestMessage(HttpMethod.Get, "/download");
        request.Headers.TryAddWithoutValidation("User-Agent",
            "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/17.0 Safari/605.1.15");

        var page = await (await server.Client.SendAsync(request)).Content.ReadAsStringAsync();

        Assert.Contains($"\"btn-primary btn-disabled\">macOS (Intel) v{Version}", page);
    }

    [Fact]
    public async Task The_update_check_offers_the_published_release_for_the_platform()
    {
        await using var server = await RunningServer.StartAsync();
        // Asked before Publish, so no release exists: updateAvailable is false and latestVersion
        // is JSON null.
        var none = await server.Client.GetFromJsonAsync<JsonElement>("/update/check?platform=linux-x64&version=0.1.0");
        Publish(server.StorageRoot);

        // 0.1.0 is older than Version, so linux-x64 expects an update. Asking with Version itself
        // expects none, and win-x64 has no platform entry in the manifest at all.
        var linux = await server.Client.GetFromJsonAsync<JsonElement>("/update/check?platform=linux-x64&version=0.1.0");
        var current = await server.Client.GetFromJsonAsync<JsonElement>($"/update/check?platform=linux-x64&version={Version}");
        var windows = await server.Client.GetFromJsonAsync<JsonElement>("/update/check?platform=win-x64&version=0.1.0");

        Assert.False(none.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal(JsonValueKind.Null, none.GetProperty("latestVersion").ValueKind);
        Assert.True(linux.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal(Version, linux.GetProperty("latestVersion").GetString());
        // The same URL Publish puts in the linux-x64 artifact entry.
        Assert.Equal($"https://vellator.example/downloads/Pelverel-{Version}-linux-x64.tar.gz", linux.GetProperty("downloadUrl").GetString());
        // 64 is the length of the hex sha256 field Publish writes, which is 64 'a' characters.
        Assert.Equal(64, linux.GetProperty("artifactSha256").GetString()!.Length);
        Assert.False(current.GetProperty("updateAvailable").GetBoolean());
        // Nothing published for Windows: the download page instead of an artifact.
        Assert.Equal(JsonValueKind.Null, windows.GetProperty("artifactUrl").ValueKind);
        Assert.EndsWith("/download", windows.GetProperty("downloadUrl").GetString());
    }

    [Fact]
    public async Task A_sign_in_link_and_an_invite_link_open_their_pages()
    {
        await using var server = await RunningServer.StartAsync();
        // The start route answers the test with no link. The server writes the mail to its log,
        // and the pattern captures the /a/ path with its 32 hex characters, while the #s= part
        // stays outside the capture.
        await server.Client.PostAsJsonAsync("/auth/email/start", new { email = "ann@example.com" });
        var signIn = await WaitForLogAsync(server, new Regex(@"https?://[^/\s]+(/a/[0-9a-f]{32})#s="));
        // The invite needs a device token for its owner and a folder that exists, so the folder is
        // created with the operator route before the invite.
        var owner = await TestSessions.RegisterDeviceAsync(server, "u1", "device-owner");
        await TestSessions.OperatorPostAsync(server, "/folders/create", new { folderId = "f1", userId = "u1", displayName = "F1" });
        using var create = TestSessions.Authorized(HttpMethod.Post, "/invites/create", owner,
            new { folderId = "f1", createdByDeviceId = "device-owner", createdByDeviceName = "box", expiresInMinutes = 60 });
        var invite = await (await server.Client.SendAsync(create)).Content.ReadFromJsonAsync<JsonElement>();

        // Only the path is requested, the way a browser sends a link; the fragment after # is
        // never part of the request.
        var signInPage = await server.Client.GetStringAsync(signIn.Groups[1].Value);
        // The invite id is the join URL's path with its slashes trimmed. The secret is whatever
        // follows the first "secret=" in the fragment, and taking element [1] throws if the
        // fragment lacks it.
        var joinUrl = new Uri(invite.GetProperty("joinUrl").GetString()!);
        var joinPage = await server.Client.GetStringAsync(joinUrl.AbsolutePath);
        // What the join page (and then the joining launcher) asks with the link's fragment.
        using var resolve = await server.Client.PostAsJsonAsync("/invites/resolve",
            new { inviteId = joinUrl.AbsolutePath.Trim('/'), inviteSecret = joinUrl.Fragment.Split("secret=")[1] });
        var resolved = await resolve.Content.ReadFromJsonAsync<JsonElement>();

        // The pages are checked only for the resolve routes their script calls.
        Assert.Contains("/auth/link/resolve", signInPage);
        Assert.Contains("/invites/resolve", joinPage);
        Assert.Equal("ok", resolved.GetProperty("status").GetString());
        Assert.Equal("folder", resolved.GetProperty("scope").GetString());
    }

    [Fact]
    public async Task A_share_link_opens_its_receive_page()
    {
        await using var server = await RunningServer.StartAsync();
        // The Bearer header is set on the shared client just for the upload and cleared right
        // after, so the share page is fetched anonymously.
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            await TestSessions.RegisterDeviceAsync(server, "u1", "share-device"));
        // encryptionVersion 1 and a part named file are what POST /share-links accepts;
        // ShareLinkRouteTests shows version 0 refused.
        using var form = new MultipartFormDataContent { { new StringContent("1"), "encryptionVersion" }, { new ByteArrayContent("sealed"u8.ToArray()), "file", "encrypted-file" } };
        var token = (await (await server.Client.PostAsync("/share-links", form)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        server.Client.DefaultRequestHeaders.Authorization = null;

        var page = await server.Client.GetStringAsync($"/s/{token}");

        Assert.Contains("Shared via VellaTor</title>", page);
        // The receive page builds the download URL in script from the token; the assertion matches
        // that script text literally.
        Assert.Contains("'/dl/' + encodeURIComponent(token)", page);
    }

    [Fact]
    public async Task The_waitlist_contact_and_funnel_posts_are_kept()
    {
        // --contact-email sets where contact mail goes; the log line checked below names it as the
        // recipient.
        await using var server = await RunningServer.StartAsync("--contact-email", "team@example.com");
        using var waitlistPage = await server.Client.GetAsync("/waitlist");
        using var privacyPage = await server.Client.GetAsync("/legal/privacy");

        using var waitlist = await server.Client.PostAsJsonAsync("/waitlist", new { email = "Bo@Example.com", consent = true, plan = "team" });
        using var contact = await server.Client.PostAsJsonAsync("/contact", new { name = "Bo", email = "bo@example.com", subject = "Hello", message = "Does it sync?" });
        using var known = await server.Client.PostAsJsonAsync("/funnel", new { @event = "join_page_view", os = "linux" });
        // An event name the server does not know still gets 202 Accepted, but funnel.log must end
        // up with only the known event's line.
        using var unknown = await server.Client.PostAsJsonAsync("/funnel", new { @event = "made_up", os = "linux" });

        Assert.Equal(HttpStatusCode.OK, waitlistPage.StatusCode);
        Assert.Equal(HttpStatusCode.OK, privacyPage.StatusCode);
        Assert.Equal(HttpStatusCode.OK, waitlist.StatusCode);
        // Single fails unless exactly one file exists in waitlist/; only the plan field of that
        // file is checked.
        Assert.Contains("\"plan\": \"team\"", File.ReadAllText(Directory.GetFiles(Path.Combine(server.StorageRoot, "waitlist")).Single()));
        Assert.Equal(HttpStatusCode.OK, contact.StatusCode);
        // The contact mail only shows in the log, so it is polled. The subject gains a [VellaTor]
        // prefix and reply-to is the sender's address.
        await WaitForLogAsync(server, new Regex(@"to=team@example\.com subject=""\[VellaTor\] Hello"" reply-to=bo@example\.com"));
        Assert.Equal(HttpStatusCode.Accepted, known.StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, unknown.StatusCode);
        var funnel = File.ReadAllLines(Path.Combine(server.StorageRoot, "funnel.log"));
        Assert.Contains("\"ev\":\"join_page_view\"", Assert.Single(funnel));
    }

    /// <summary>A release the catalog serves: releases/{version}.json, latest.json, and its Linux file in downloads/.</summary>
    private static void Publish(string storageRoot)
    {
        // The name matches the downloadUrl the update check test expects for linux-x64.
        var file = $"Pelverel-{Version}-linux-x64.tar.gz";
        Directory.CreateDirectory(Path.Combine(storageRoot, "downloads"));
        // The content "tarball" is seven bytes, matching sizeBytes in the manifest below.
        File.WriteAllText(Path.Combine(storageRoot, "downloads", file), "tarball");
        // Today's UTC date fills datePublished, dateModified and approvedAt.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Only linux-x64 is listed as published, with an approved status; every other platform has
        // no entry.
        var manifest = new
        {
            schemaVersion = 1, version = Version, channel = "stable", datePublished = today, dateModified = today,
            summary = "Faster sync.", highlights = new[] { new { title = "Faster sync", description = "Large folders start sooner." } },
            fixes = Array.Empty<string>(), knownIssues = Array.Empty<string>(),
            compatibility = new { minimumClientVersion = "0.1.0", protocolMinimum = 1, protocolMaximum = 2, mandatory = false },
            source = new { gitCommit = "0123456789abcdef0123456789abcdef01234567", buildVersion = Version },
            securityClaims = Array.Empty<string>(), evidence = Array.Empty<object>(),
            platforms = new[] { new { id = "linux-x64", status = "published", artifact = new { fileName = file, url = "https://vellator.example/downloads/" + file, sha256 = new string('a', 64), sizeBytes = 7 } } },
            approval = new { status = "approved", reviewer = "release-review", approvedAt = today + "T00:00:00Z" },
        };
        Directory.CreateDirectory(Path.Combine(storageRoot, "releases"));
        File.WriteAllText(Path.Combine(storageRoot, "releases", Version + ".json"), JsonSerializer.Serialize(manifest));
        // latest.json holds only a JSON string naming the version whose manifest is
        // releases/{Version}.json.
        File.WriteAllText(Path.Combine(storageRoot, "releases", "latest.json"), $"\"{Version}\"");
    }

    /// <summary>
    /// Tries up to 50 times, 100 ms apart (about five seconds), and returns the first match in the
    /// whole log so far. On timeout the failure message includes the full log.
    /// </summary>
    private static async Task<Match> WaitForLogAsync(RunningServer server, Regex pattern)
    {
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var match = pattern.Match(server.Log);
            if (match.Success)
                return match;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException($"No {pattern} in the server log:\n" + server.Log);
    }
}
