using VellaTor.Core.Email;
using VellaTor.Server;

/// <summary>
/// The public site the server serves itself: the download, install and release pages, the pages
/// its e-mails and invites link to (web/ beside the binaries), the update check the launcher and
/// the install scripts read, and the contact, waitlist and funnel posts.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// The start's state the public route handlers (Program.RecordAndInviteScopes's scopes) read.
    /// </summary>
    private sealed class RouteScope
    {
        public ReleaseCatalog releaseCatalog = null!;
        public string storageRoot = null!;
        public string metadataDbPath = null!;
        public ServerOptions options = null!;
        public WebApplication app = null!;
        public IEmailSender emailSender = null!;

        /// <summary>The install page of a platform in a locale (the Android store page is one).</summary>
        internal IResult StorePage(string platform, string localeCode) => Release(platform, localeCode);
    }

    /// <summary>
    /// Maps the public pages at the paths the served pages, e-mails, invites, install scripts and
    /// the launcher name: the localized home, download and Android install routes of the site
    /// catalog, /install/{platform}, the release archive, feed and sitemap, /changelog (the legacy
    /// release address), /update/check, the sign-in link page /a/{authId}, an invite's join page
    /// /{inviteId}, the waitlist and its privacy page, and POST /contact, /waitlist and /funnel.
    /// </summary>
    internal static void MapPublicRoutes(WebApplication app)
    {
        var routes = new RouteScope { releaseCatalog = releaseCatalog, storageRoot = storageRoot, metadataDbPath = metadataDbPath, options = options, app = app, emailSender = emailSender! };
        var catalog = SiteLocales.Catalog;
        // A home route has no page of its own here: it leads to its locale's download page.
        foreach (var home in catalog.Cluster("home"))
        {
            if (catalog.Page("download", home.LocaleCode) is { } download)
                app.MapGet(home.Route, () => Results.Redirect(download.Route));
        }
        foreach (var page in catalog.Cluster("download"))
        {
            var scope = new DownloadPageScope { localized = page, routes = routes };
            app.MapGet(page.Route, (HttpRequest request) => scope.RenderDownloadPage(request, request.Query["download_id"].ToString()));
        }
        foreach (var page in catalog.Cluster("install-android"))
            app.MapGet(page.Route, new AndroidStoreScope { localeCode = page.LocaleCode, routes = routes }.AndroidStorePage);
        app.MapGet("/install/{platform}", ReleaseSimple);
        // "/releases" answers with a redirect to "/releases/", which the same route serves.
        app.MapGet("/releases", ReleaseIndex);
        app.MapGet("/releases/{version}", ReleasePageApi);
        app.MapGet("/releases/feed.xml", new ServerRuntime().GetReleaseAtomFeed);
        app.MapGet("/changelog", ReleasesLegacy);
        app.MapGet("/sitemap.xml", SitemapXml);
        app.MapGet("/update/check", UpdateCheck);
        app.MapGet("/a/{authId}", ServerHtml.GetAuthLinkPage);
        app.MapGet("/{inviteId:length(32)}", ServerHtml.GetJoinPage);
        app.MapGet("/waitlist", ServerHtml.GetWaitlistPage);
        app.MapGet("/legal/privacy", ServerHtml.GetWaitlistPrivacyPage);
        app.MapPost("/contact", (ContactFormRequest body) =>
            HandleContactFormAsync(body, options, app, releaseCatalog, metadataDbPath, locker, storageRoot)).RequireRateLimiting("contact-form");
        app.MapPost("/waitlist", (WaitlistSignupRequest body) =>
            HandleWaitlistSignupAsync(body, options, app, releaseCatalog, metadataDbPath, locker, storageRoot)).RequireRateLimiting("waitlist");
        var funnel = new FunnelScope
        {
            _funnelAllowed = FunnelEvents,
            _funnelGate = new object(),
            funnelAnalytics = FunnelAnalyticsForwarder.FromEnvironment(app.Logger),
            routes = routes,
        };
        app.MapPost("/funnel", funnel.RecordFunnelEvent).RequireRateLimiting("funnel");
    }

    /// <summary>
    /// The funnel steps /funnel keeps: the launcher's (Funnel.Event) and the public pages' views
    /// (the forwarder's web event names).
    /// </summary>
    private static readonly HashSet<string> FunnelEvents = new(StringComparer.Ordinal)
    {
        "app_first_run", "anon_session_minted", "first_folder_ready", "first_value_done",
        "device_link_created", "account_link_invite_created",
        "site_landing_view", "join_page_view", "receive_page_view",
    };

    /// <summary>funnel.log is moved aside to funnel.log.1 (replacing the older one) past 10 MiB.</summary>
    private const long FunnelLogMaxBytes = 10L * 1024 * 1024;

    private static void RotateFunnelLogIfNeeded(string logPath)
    {
        var log = new FileInfo(logPath);
        if (log.Exists && log.Length >= FunnelLogMaxBytes)
            File.Move(logPath, logPath + ".1", overwrite: true);
    }

    // The funnel's fields as the forwarder accepts them; a value it refuses is dropped (null).
    private static string? NormalizeLandingPath(string? path) => FunnelAnalyticsForwarder.SanitizeLandingPath(path);

    private static string NormalizeReferrerClass(string? referrerClass) => FunnelAnalyticsForwarder.SanitizeToken(referrerClass) ?? "-";

    private static string? NormalizeFunnelToken(string? value) => FunnelAnalyticsForwarder.SanitizeAcquisitionValue(value);

    private static string? NormalizeFunnelLocale(string? locale) => FunnelAnalyticsForwarder.SanitizeToken(locale, 16);

    private static string? NormalizeContentCluster(string? cluster) => FunnelAnalyticsForwarder.SanitizeToken(cluster);

    /// <summary>
    /// GET /update/check?platform=&amp;version=[&amp;installKind=]: the latest published release
    /// (the catalog the download and release pages read) for this platform, in the shape the
    /// launcher's UpdateChecker (UpdateCheckPayload) and the served get.sh/get.ps1 read. With no
    /// release published it says so: no update and no latestVersion.
    /// </summary>
    private static IResult UpdateCheck(string? platform, string? version, string? installKind)
    {
        var platformRid = (platform ?? string.Empty).Trim();
        var currentVersion = (version ?? string.Empty).Trim();
        if (!releaseCatalog.TryGetLatest(out var release, out _) || release is null)
            return Results.Ok(new { schemaVersion = 2, updateAvailable = false, latestVersion = (string?)null, currentVersion, platformRid });

        var site = (options.PublicBaseUrl ?? options.JoinBaseUrl).TrimEnd('/');
        var downloadPage = site + "/download";
        var entry = release.Platforms.FirstOrDefault(p => string.Equals(p.Id, platformRid, StringComparison.OrdinalIgnoreCase));
        var artifact = entry is { Status: "published" } ? entry.SelectArtifact(installKind) : null;
        var store = WindowsStoreChannel.FromEnvironment().Evaluate(platformRid, currentVersion, release.Version);
        var updateAvailable = ServerHelpers.IsUpdateWorthAnnouncing(currentVersion, release, platformRid) || store.OfferStore;
        return Results.Ok(new
        {
            schemaVersion = 2,
            productId = release.ProductId,
            channel = release.Channel,
            updateAvailable,
            mandatory = updateAvailable && release.Compatibility.Mandatory,
            currentVersion,
            latestVersion = release.Version,
            targetVersion = release.Version,
            platformRid = entry?.Id ?? platformRid,
            // Without an artifact for the platform the download URL is the download page; the
            // install scripts then fall back to the version's file under /downloads.
            downloadUrl = artifact?.Url ?? downloadPage,
            installPageUrl = entry is null ? downloadPage : site + "/install/" + entry.Id,
            recoveryUrl = downloadPage,
            releaseNotes = release.ReleaseNotes,
            installKind = artifact?.InstallKind,
            artifactUrl = artifact?.Url,
            artifactFileName = artifact?.FileName,
            artifactSha256 = artifact?.Sha256,
            artifactSizeBytes = artifact?.SizeBytes,
            signaturePolicy = artifact?.SignaturePolicy,
            sourceCommit = release.Source.GitCommit,
            buildVersion = release.Source.BuildVersion,
            minimumSelfUpdateVersion = release.MinimumSelfUpdateVersion,
            microsoftStoreAvailable = store.OfferStore,
            microsoftStorePreferred = store.PreferStore,
            microsoftStoreVersion = store.StoreVersion,
            microsoftStoreUrl = store.OfferStore ? ServerHtml.StoreListingUrl : null,
        });
    }
}
