/*
 * Builds the server's public HTML. The join, auth-link, waitlist and privacy pages are fixed files
 * under the app's web folder. The download, per-platform install, changelog and account-deletion
 * pages are rendered as strings. The download page reads the User-Agent and client hints to pick a
 * primary platform, gates every download link on the release manifest plus
 * ServerHelpers.IsDownloadAvailable, and resolves its copy through a SiteLocaleCatalog page entry.
 * Install pages reuse the same stylesheet, first-launch cards and copy script. The changelog turns
 * markdown into a small HTML subset, HTML-encoding every line before any tag is added.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using System.Web;
using VellaTor.Core;
using VellaTor.Server;

/// <summary>
/// Holds no mutable state of its own. Every member is static and every field is a constant or a
/// readonly table. A render depends only on its arguments, the environment variable, files on disk
/// and the catalogue it is given.
/// </summary>
internal static class ServerHtml
{
    // ---- Download-page stylesheet --------------------------------------
    //
    // Shared by the download page and the per-platform install pages.
    // Every entry below is a static literal.
    private const string PageStyles = """
        <style>
          *, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }
          :root {
            --bg: #0d0f12;
            --surface: #161a1f;
            --border: #252a31;
            --accent: #4f8ef7;
            --accent-hover: #3a7ae8;
            --text: #e2e6ea;
            --muted: #8b95a1;
            --radius: 10px;
          }
          body {
            background: var(--bg);
            color: var(--text);
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
            min-height: 100vh;
            display: flex;
            flex-direction: column;
            align-items: center;
            padding: 48px 16px 64px;
          }
          .logo { font-size: 1.6rem; font-weight: 700; letter-spacing: -0.5px; color: var(--text); margin-bottom: 8px; }
          .logo a { color: inherit; text-decoration: none; }
          .logo span { color: var(--accent); }
          .tagline { color: var(--muted); font-size: 0.95rem; font-weight: 400; margin-top: 0; margin-bottom: 48px; text-align: center; }
          .card {
            background: var(--surface);
            border: 1px solid var(--border);
            border-radius: var(--radius);
            padding: 36px 32px;
            width: 100%;
            max-width: 520px;
            margin-bottom: 24px;
          }
          .version-badge {
            display: inline-block;
            background: #1e2a3a;
            color: var(--accent);
            font-size: 0.78rem;
            font-weight: 600;
            padding: 3px 10px;
            border-radius: 20px;
            margin-bottom: 20px;
            border: 1px solid #2a3f5f;
          }
          .platform-label { font-size: 0.8rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 12px; }
          .btn-primary {
            display: block;
            width: 100%;
            padding: 14px 24px;
            background: var(--accent);
            color: #fff;
            font-size: 1rem;
            font-weight: 600;
            text-decoration: none;
            border-radius: var(--radius);
            text-align: center;
            transition: background 0.15s;
          }
          .btn-primary:hover { background: var(--accent-hover); }
          .btn-secondary {
            display: block; width: 100%; padding: 12px 24px; margin-top: 10px;
            color: var(--accent); border: 1px solid var(--accent); border-radius: var(--radius);
            text-align: center; text-decoration: none; font-weight: 600;
          }
          .btn-secondary:hover { background: #15243a; }
          .btn-disabled, .btn-disabled:hover {
            background: #1b2128; color: var(--muted);
            border: 1px dashed var(--border); cursor: not-allowed;
          }
          .note { color: var(--muted); font-size: 0.85rem; margin-top: 12px; }
          .release-notes { margin-top: 20px; padding-top: 20px; border-top: 1px solid var(--border); }
          .release-notes h3 { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 8px; }
          .release-notes p { font-size: 0.9rem; color: var(--text); line-height: 1.55; white-space: pre-line; }
          .other-card h2 { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 14px; }
          .other-card ul { list-style: none; }
          .other-card li { margin-bottom: 10px; }
          .other-link { color: var(--accent); text-decoration: none; font-size: 0.95rem; }
          .other-link:hover { text-decoration: underline; }
          .other-link .muted { color: var(--muted); }
          .other-unavailable { color: var(--muted); cursor: default; }
          .other-unavailable:hover { text-decoration: none; }
          .steps-heading { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 20px; }
          .steps { list-style: none; display: flex; flex-direction: column; gap: 16px; }
          .step { display: flex; align-items: flex-start; gap: 16px; }
          .step-num {
            flex-shrink: 0;
            width: 28px; height: 28px;
            border-radius: 50%;
            background: #1e2a3a;
            border: 1px solid #2a3f5f;
            color: var(--accent);
            font-size: 0.82rem;
            font-weight: 700;
            display: flex; align-items: center; justify-content: center;
          }
          .step-body { padding-top: 4px; }
          .step-title { font-size: 0.95rem; font-weight: 600; color: var(--text); margin-bottom: 2px; }
          .step-desc { font-size: 0.85rem; color: var(--muted); line-height: 1.5; }
          .step-desc strong { color: var(--text); }
          .steps-note { margin-top: 18px; padding-top: 16px; border-top: 1px solid var(--border); font-size: 0.83rem; color: var(--muted); line-height: 1.5; }
          .footer { color: var(--muted); font-size: 0.82rem; margin-top: 24px; text-align: center; }
          .footer a { color: var(--accent); text-decoration: none; }
          .footer a:hover { text-decoration: underline; }
          .mac-note { border-color: #3a3320; background: linear-gradient(180deg, #1a1710 0%, var(--surface) 70%); }
          .mac-desc { font-size: 0.85rem; color: var(--muted); line-height: 1.5; margin-bottom: 18px; }
          /* Ordinary links, laid out as a row. Without this the switcher
             inherits the default <ul> and renders as overlapping bullets. */
          .language-switcher { margin: 0 0 22px; }
          .language-switcher ul { list-style: none; margin: 0; padding: 0; display: flex; gap: 14px; justify-content: center; flex-wrap: wrap; }
          .language-switcher a { font-size: 0.85rem; color: var(--muted); text-decoration: none; }
          .language-switcher a:hover { text-decoration: underline; }
          .language-switcher a.is-current { color: var(--text); font-weight: 600; }
          /* A disclosure, not decoration: it marks copy whose language
             differs from the page, or a boundary the beta cannot promise. */
          .lang-note { font-size: 0.8rem; color: var(--muted); font-style: italic; }
          .beta-note { border-left: 2px solid var(--muted); padding-left: 10px; }
          .beta-note a, .lang-note a { color: inherit; }
          .mac-desc strong { color: var(--text); }
          .mac-cmd {
            display: block; margin-top: 8px; padding: 9px 12px;
            background: #0d0f12; border: 1px solid var(--border); border-radius: 7px;
            font-family: ui-monospace, SFMono-Regular, Menlo, monospace;
            font-size: 0.8rem; color: #cdd6e0; word-break: break-all;
          }
          .oneliner-row { display: flex; gap: 8px; align-items: stretch; margin-top: 8px; }
          .oneliner-row .mac-cmd { flex: 1; margin-top: 0; }
          .copy-btn {
            flex-shrink: 0; padding: 0 14px; border-radius: 7px; cursor: pointer;
            border: 1px solid #2a3f5f; background: #1e2a3a; color: var(--accent);
            font-size: 0.8rem; font-weight: 600;
          }
          .copy-btn:hover { background: #24344a; }
          .copy-btn.copied { color: #7ee0a0; border-color: #2f5f3f; background: #16281c; }
          .install-back { display: inline-block; margin-top: 8px; color: var(--accent); text-decoration: none; font-size: 0.9rem; }
          .install-back:hover { text-decoration: underline; }
          @media (max-width: 540px) { .card { padding: 24px 18px; } }
        </style>
        """;

    // Release notes are recorded in English. A localised page therefore
    // shows them with a `lang` attribute and a disclosure that is withheld
    // on the English page.
    internal const string ReleaseNotesLanguage = "en";

    /// <summary>
    /// Sent as the Accept-CH response header on each download-page render, asking supporting
    /// browsers to include these hints on later requests. IsArm64ClientHint reads only the Arch and
    /// Bitness hints. The Platform hint is requested but not read anywhere in this class.
    /// </summary>
    internal const string DownloadClientHintsHeader = "Sec-CH-UA-Arch, Sec-CH-UA-Bitness, Sec-CH-UA-Platform";

    /// <summary>
    /// Target of both Store links on the download page, whether the Store is the primary action or
    /// the secondary button.
    /// </summary>
    private const string WindowsStoreUrl = "https://apps.microsoft.com/detail/STORE_PRODUCT_ID";

    /// <summary>
    /// Canonical platform ids. They must equal release.Platforms[].Id exactly, since the comparison
    /// is ordinal ==. They also key DownloadPlatforms and StructuredDataOperatingSystems, the
    /// /install/{id} routes and the catalogue pages named install-{id}.
    /// </summary>
    private const string PlatformIdWin = "win-x64";
    private const string PlatformIdMacOSArm64 = "osx-arm64";
    private const string PlatformIdMacOSX64 = "osx-x64";
    private const string PlatformIdLinuxX64 = "linux-x64";
    private const string PlatformIdLinuxArm64 = "linux-arm64";
    private const string PlatformIdAndroid = "android";
    /// <summary>
    /// iOS has an id for detection and routing, but it appears in neither DownloadPlatforms nor
    /// StructuredDataOperatingSystems. So it never gets a generated download row or a
    /// structured-data operating system; its row on the download page is a fixed placeholder.
    /// </summary>
    private const string PlatformIdIos = "ios";

    /// <summary>
    /// Markdown rendered by GetChangelogPage when the changelog file is missing or cannot be read.
    /// It passes through ParseMarkdownToHtml exactly as the file's contents would.
    /// </summary>
    private const string FallbackChangelog = """
        # Changelog

        ## v0.2.0-beta — 2026-05-28

        - Device-to-device file sync through a temporary relay
        - Resumable chunked uploads/downloads
        - Delta sync for bandwidth efficiency
        - Clipboard sync between devices
        - Remote file access from any device
        - One-time invite links for device pairing
        - Auto-update checking with in-app banner
        - Windows installer with protocol handler
        - Android app (beta)
        - Prometheus metrics and Grafana dashboards
        - SQLite migration framework
        - Server error tracking and diagnostics

        ## v0.1.0-alpha

        - Initial prototype with basic file sync
        """;


    /// <summary>
    /// Serves index.html from web/join under the application base directory. Existence is checked
    /// on every request, so the 404 body with error join_page_not_found appears whenever the file
    /// is absent, even after startup. The file is sent with an explicit UTF-8 HTML content type,
    /// not one inferred from the extension.
    /// </summary>
    internal static IResult GetJoinPage()
    {
        var root = AppContext.BaseDirectory;
        var joinRoot = System.IO.Path.Combine(root, "web", "join");
        var index = System.IO.Path.Combine(joinRoot, "index.html");
        if (!File.Exists(index))
        {
            return Results.NotFound(new { error = "join_page_not_found" });
        }

        return Results.File(index, "text/html; charset=utf-8");
    }

    /// <summary>
    /// Same pattern as GetJoinPage for the web/a folder. A missing file gives a 404 with error
    /// auth_page_not_found.
    /// </summary>
    internal static IResult GetAuthLinkPage()
    {
        var root = AppContext.BaseDirectory;
        var authRoot = System.IO.Path.Combine(root, "web", "a");
        var index = System.IO.Path.Combine(authRoot, "index.html");
        if (!File.Exists(index))
        {
            return Results.NotFound(new { error = "auth_page_not_found" });
        }

        return Results.File(index, "text/html; charset=utf-8");
    }

    /// <summary>
    /// Same pattern for web/waitlist. A missing file gives a 404 with error
    /// waitlist_page_not_found.
    /// </summary>
    internal static IResult GetWaitlistPage()
    {
        var root = AppContext.BaseDirectory;
        var waitlistRoot = System.IO.Path.Combine(root, "web", "waitlist");
        var index = System.IO.Path.Combine(waitlistRoot, "index.html");
        if (!File.Exists(index))
        {
            return Results.NotFound(new { error = "waitlist_page_not_found" });
        }

        return Results.File(index, "text/html; charset=utf-8");
    }

    /// <summary>
    /// Same pattern, one folder deeper at web/legal/privacy. A missing file gives a 404 with error
    /// privacy_page_not_found.
    /// </summary>
    internal static IResult GetWaitlistPrivacyPage()
    {
        var root = AppContext.BaseDirectory;
        var privacyRoot = System.IO.Path.Combine(root, "web", "legal", "privacy");
        var index = System.IO.Path.Combine(privacyRoot, "index.html");
        if (!File.Exists(index))
        {
            return Results.NotFound(new { error = "privacy_page_not_found" });
        }

        return Results.File(index, "text/html; charset=utf-8");
    }

    // Renders the "Release notes" block the way the notes are
    // recorded. On a localised page they carry `lang` so spell-check
    // and screen-reader voice follow the English text, and a
    // disclosure precedes them; on the English page it would only
    // restate the page language, so it is withheld.
    private static string ReleaseNotesBody(
        string releaseNotes,
        SiteLocale locale,
        InstructionText text)
    {
        // The notes are encoded once and inserted into either branch. The PageStyles rule
        // white-space: pre-line on .release-notes p keeps their line breaks visible without
        // converting them to <br>.
        var html = HttpUtility.HtmlEncode(releaseNotes);
        // This is an exact ordinal comparison with "en", so a locale whose HtmlLang is "en-GB"
        // would not match and would get the disclosure. Example: HtmlLang "fr" yields a lang-note
        // paragraph from releaseNotes.englishOnly, followed by <p lang="en"> holding the encoded
        // notes.
        if (locale.HtmlLang == ReleaseNotesLanguage)
            return $"<p>{html}</p>";

        // `lang` labels the notes so a screen reader reads
        // them in the language they are recorded in.
        return $"<p class=\"lang-note\">{text["releaseNotes.englishOnly"]}</p>" +
               $"<p lang=\"{ReleaseNotesLanguage}\">{html}</p>";
    }

    /// <summary>
    /// The structured record of a published version as a JSON-LD
    /// SoftwareApplication. Empty when none of the given platforms maps to an
    /// operating system.
    /// </summary>
    internal static string SoftwareApplicationJsonLd(
        ReleaseManifest release,
        IReadOnlyList<string> availablePlatformIds,
        string language,
        string canonical)
    {
        // Flat record of the release as a SoftwareApplication, with the
        // per-platform availability stated explicitly so a reader (or an AI
        // crawler) can see exactly which platforms this version ships on.
        var operatingSystems = availablePlatformIds
            .Where(StructuredDataOperatingSystems.ContainsKey)
            .Select(id => StructuredDataOperatingSystems[id])
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

        // The list above keeps only ids found in StructuredDataOperatingSystems, de-duplicates
        // them and sorts them ordinally, so uppercase sorts before lowercase. Example: android,
        // osx-arm64, osx-x64, linux-x64 and win-x64 map to Android, macOS, macOS, Linux and
        // Windows, which become ["Android","Linux","Windows","macOS"]. description is filled only
        // when the page language is exactly "en", matching the rule that release text is recorded
        // in English.
        var record = new
        {
            context = "https://schema.org",
            type = "SoftwareApplication",
            name = "VellaTor",
            applicationCategory = "UtilitiesApplication",
            softwareVersion = release.Version,
            datePublished = release.DatePublished,
            dateModified = release.DateModified,
            inLanguage = language,
            url = canonical,
            operatingSystem = operatingSystems,
            description = language == ReleaseNotesLanguage ? release.Summary : null,
            offers = new { type = "Offer", price = "0", priceCurrency = "USD" },
        };

        // Dropping null properties is what removes description on non-English pages. Any other
        // property whose value is null is omitted the same way rather than written as null.
        var options = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        // JsonSerializer writes the property names verbatim, so the
        // "@"-prefixed names the JSON-LD spec requires are produced by
        // translating them after serialisation. "<" is escaped so the block
        // cannot close its own script element.
        var json = JsonSerializer.Serialize(record, options)
            .Replace("\"context\":", "\"@context\":", StringComparison.Ordinal)
            .Replace("\"type\":", "\"@type\":", StringComparison.Ordinal)
            .Replace("<", "\\u003c", StringComparison.Ordinal);

        // The JSON is serialised before this check but discarded when no available platform maps
        // to an operating system. So a page with nothing downloadable carries no structured-data
        // block at all. The "type" replacement also renames the nested offers key, giving
        // "@type":"Offer".
        return operatingSystems.Length == 0
            ? string.Empty
            : "<script type=\"application/ld+json\">" + json + "</script>";
    }

    /// <summary>
    /// Convenience overload. It renders from the shared SiteLocales.Catalog with no Store channel,
    /// looking the "download" page up under the code held in ReleaseNotesLanguage.
    /// </summary>
    internal static string GetDownloadPage(HttpContext context, string userAgent,
        string downloadsDir, ReleaseManifest release)
    {
        return GetDownloadPage(
            context,
            userAgent,
            downloadsDir,
            release,
            SiteLocales.Catalog.Page("download", ReleaseNotesLanguage),
            SiteLocales.Catalog);
    }

    /// <summary>
    /// Renders the whole download page for one request. It writes a response header, so it has to
    /// run before the response has started. Detection, the Store decision and availability are
    /// settled first; copy, links and scripts are then assembled into one interpolated document.
    /// </summary>
    internal static string GetDownloadPage(
        HttpContext context,
        string userAgent,
        string downloadsDir,
        ReleaseManifest release,
        SiteCorePage page,
        SiteLocaleCatalog catalog,
        WindowsStoreChannel? storeChannel = null)
    {
        // Every piece of copy below resolves through the catalogue entry of
        // this page.
        var locale = catalog.Locale(page.LocaleCode);

        var releaseNotes = release.ReleaseNotes;

        var latestVersion = release.Version;
        // Read on every render, so changing the variable affects the next request without a
        // restart. The value goes to DownloadUrl, IsPlatformAvailable and DebHref. When it is set,
        // DebHref builds the .deb link without looking in downloadsDir.
        var downloadUrlTemplate = Environment.GetEnvironmentVariable("VELLATOR_DOWNLOAD_URL_TEMPLATE");

        // Ask the browser for the finer device dimensions on this and the next request.
        // Chrome and derivatives honour it; Safari/Firefox ignore it (desktop UA fallback).
        context.Response.Headers["Accept-CH"] = DownloadClientHintsHeader;

        // Lower-cased once, so each Contains below is effectively case-insensitive. Branch order
        // matters: Android UAs also contain "linux", and iPhone and iPad UAs contain "like Mac OS
        // X". Those checks must therefore precede the macOS and Linux ones.
        var ua = userAgent.ToLowerInvariant();

        string platform;
        string primaryPlatformId;
        // Checked first of all, so an Android UA never reaches the Linux branch even though it
        // contains the linux token.
        if (ua.Contains("android"))
        {
            platform = "Android";
            primaryPlatformId = PlatformIdAndroid;
        }
        else if (ua.Contains("iphone") || ua.Contains("ipad") || ua.Contains("ios"))
        {
            // The "ios" substring also matches tokens that merely contain it, so any UA carrying
            // those three letters is classed as iOS.
            platform = "iOS";
            primaryPlatformId = PlatformIdIos;
        }
        else if (ua.Contains("mac os x") || ua.Contains("macintosh"))
        {
            // Apple Silicon reports via Sec-CH-UA-Arch. Without an
            // architecture hint the "arm" token in the UA decides.
            var isMacArm = IsArm64ClientHint(context, out var macHintPresent) ||
                           (!macHintPresent &&
                            ua.Contains("arm"));
            // Example: a UA with Sec-CH-UA-Arch "arm" picks osx-arm64. The same UA with arch "x86"
            // picks osx-x64 even if the UA contains "arm", because a present hint blocks the token
            // fallback. With no hint and no "arm" token, the result is Intel.
            platform = isMacArm ? "macOS (Apple Silicon)" : "macOS (Intel)";
            primaryPlatformId = isMacArm ? PlatformIdMacOSArm64 : PlatformIdMacOSX64;
        }
        else if (ua.Contains("linux"))
        {
            // Mirror the macOS handling: arm64 (Pi, Chromebook, AWS
            // Graviton, ARM laptops) gets its own 1-click installer
            // line; x64 keeps the existing behaviour. ARM 32-bit
            // (armv7l / arm) is intentionally not distinguished — the
            // .NET runtime probe is unreliable on those images and
            // sending the user to a 32-bit installer that silently
            // fails to launch is worse than asking them to drop back
            // to the generic Linux card.
            var isArm64 = IsArm64ClientHint(context, out var linuxHintPresent) ||
                          (!linuxHintPresent &&
                           (ua.Contains("aarch64") || ua.Contains("arm64") || ua.Contains("armv8")));
            // Same rule as macOS with a narrower token set. Without a hint, only aarch64, arm64 or
            // armv8 select arm64, so armv7l falls to x64. An arm hint with bitness "32" sets
            // hintPresent, which blocks the tokens and also yields x64.
            platform = isArm64 ? "Linux (arm64)" : "Linux (x64)";
            primaryPlatformId = isArm64 ? PlatformIdLinuxArm64 : PlatformIdLinuxX64;
        }
        else
        {
            // Default branch. It also receives crawlers, empty User-Agents and any desktop system
            // not matched above.
            platform = "Windows";
            primaryPlatformId = PlatformIdWin;
        }

        // Encoded once here and reused in every copy parameter, button and meta tag below.
        var safeVersion = HttpUtility.HtmlEncode(latestVersion);
        var safePlatform = HttpUtility.HtmlEncode(platform);

        // iOS is tested before availability when choosing the primary action, so it gets the
        // disabled "coming soon" span whatever the manifest says. Only the Store block below could
        // still change it.
        var isIOS = platform == "iOS";
        // Combines manifest status with ServerHelpers.IsDownloadAvailable; see the local function
        // near the end of this method.
        var isAvailable = IsPlatformAvailable(primaryPlatformId);

        // The Store offer compares the Store build against the direct
        // release. Evaluated once and reused by both the primary action and
        // the Store links below, so the two can never disagree.
        var storeDecision = (storeChannel ?? WindowsStoreChannel.FromLiveVersion(null))
            .Evaluate(primaryPlatformId, "0.0.0", latestVersion);

        // Starts in one of three states: the iOS placeholder, a direct download link, or a
        // disabled button with a note. The Store block below may replace it or append to it,
        // depending on storeDecision.
        string primaryHtml;
        if (isIOS)
        {
            primaryHtml = $"""<span class="btn-primary btn-disabled">{Text("primary.comingSoon", ("platform", safePlatform))}</span>""" +
                          $"""<p class="note">{Text("primary.comingSoonNote")}</p>""";
        }
        else if (isAvailable)
        {
            primaryHtml = $"""<a href="{DownloadUrl(primaryPlatformId)}" class="btn-primary">{Text("primary.download", ("platform", safePlatform))}</a>""";
        }
        else
        {
            primaryHtml = $"""<span class="btn-primary btn-disabled">{Text("primary.unavailable", ("platform", safePlatform), ("version", safeVersion))}</span>""" +
                          $"""<p class="note">{Text("primary.unavailableNote", ("platform", safePlatform), ("version", safeVersion))}</p>""";
        }

        // When the Store is offered, the direct installer stays available as
        // a second action rather than disappearing behind the Store link.
        if (storeDecision.OfferStore)
        {
            // The Store build can trail the direct installer after a
            // release, so when the direct build is preferred the Store link
            // states its own version beside the direct one.
            var safeStoreVersion = HttpUtility.HtmlEncode(storeDecision.StoreVersion) ?? string.Empty;
            // HtmlEncode of a null Store version returns null, which the line above turns into an
            // empty string. The Store copy then renders with an empty version parameter rather
            // than failing.
            var storePrimary = $"""<a href="{WindowsStoreUrl}" class="btn-primary">{Text("primary.microsoftStore")}</a>""";
            var directSecondary = isAvailable
                ? $"""<a href="{DownloadUrl(primaryPlatformId)}" class="btn-secondary">{Text("primary.directInstaller")}</a>"""
                : string.Empty;

            // The Store goes first when the channel prefers it or when there is no direct
            // artifact. In the second case directSecondary is empty, so the Store link stands
            // alone. Otherwise the direct button built earlier stays primary, and the Store
            // becomes a second button whose note names both versions.
            if (storeDecision.PreferStore || !isAvailable)
            {
                primaryHtml = storePrimary + directSecondary +
                              $"""<p class="note">{Text("primary.windowsChoiceNote")}</p>""";
            }
            else
            {
                primaryHtml += $"""<a href="{WindowsStoreUrl}" class="btn-secondary">{Text("primary.microsoftStoreVersion", ("version", safeStoreVersion))}</a>""" +
                               $"""<p class="note">{Text("primary.storeBehindNote", ("storeVersion", safeStoreVersion), ("directVersion", safeVersion))}</p>""";
            }
        }

        // Used by the first-launch cards, the release-notes disclosure, the platform list and
        // CopyScript. The local Text helper reads the same catalogue page through catalog.Text, so
        // both resolve copy the same way.
        var text = new InstructionText(catalog, page);
        // Requests that ServerHelpers.IsFallbackIngressRequest recognises get the fallback host as
        // the base of the one-line installer commands; all others get the primary host. Only the
        // macOS and Windows cards use this base.
        var siteBase = ServerHelpers.IsFallbackIngressRequest(context) ? "https://sync.relay-fallback.example" : "https://vellator.example";
        // First-launch help appears only when the detected platform has a downloadable artifact.
        // For iOS, FirstLaunchCard would return an empty string anyway.
        var firstLaunchHtml = isAvailable
            ? FirstLaunchCard(
                primaryPlatformId,
                latestVersion,
                DebHref(downloadUrlTemplate, downloadsDir, primaryPlatformId, latestVersion),
                text,
                siteBase)
            : string.Empty;

        // The notes body goes through the one adapter, so a localised page
        // shows the English body behind the page's disclosure.
        var notesHtml = string.IsNullOrWhiteSpace(releaseNotes)
            ? string.Empty
            : $"""<div class="release-notes"><h3>{Text("releaseNotes.heading")}</h3>{ReleaseNotesBody(releaseNotes, locale, text)}</div>""";

        // STORED-XSS: DownloadPlatforms is a static literal; no user input
        // flows into the list iterated below.
        var platformIds = DownloadPlatforms.Where(item => IsPlatformAvailable(item.platform)).Select(item => item.platform).ToArray();
        // platformIds, the available subset, feeds only the structured data. otherHtml lists all
        // six DownloadPlatforms entries in declared order and marks the unavailable ones. Example:
        // if only win-x64 is available, the JSON-LD names Windows alone while the list still shows
        // six rows.
        var otherHtml = new StringBuilder();
        foreach (var (label, pid) in DownloadPlatforms)
        {
            // Labels come from the fixed table but are still encoded before PlatformListItem wraps
            // them in a link.
            var safeLabel = HttpUtility.HtmlEncode(label);
            // The "unavailable" suffix is placed inside the anchor, so an unavailable platform
            // still links to its install page. That page shows its own disabled button and note.
            otherHtml.Append(IsPlatformAvailable(pid)
                ? PlatformListItem(pid, safeLabel)
                : PlatformListItem(pid, safeLabel + $" <span class=\"muted\">&#8212; {Text("otherPlatformUnavailable", ("version", safeVersion))}</span>"));
        }

        // Falls back to the site root when the catalogue has no home page for this locale.
        var homeRoute = catalog.Page("home", page.LocaleCode)?.Route ?? "/";

        // Structured-data record of this release, listing only the
        // platforms whose artifact is available.
        var structuredDataJsonLd = SoftwareApplicationJsonLd(
            release, platformIds, locale.HtmlLang, SiteLocaleCatalog.Canonical(page));
        // Built by the catalogue for this page and emitted under the tagline. It is styled by the
        // .language-switcher rules in PageStyles.
        var localeSwitcher = catalog.LanguageSwitcher(page);
        // Intel Mac and x64 Linux visitors get a script that swaps the
        // primary button to the arm64 build when the browser reports an
        // arm64 architecture and that build is available.
        var macArm64Available = IsPlatformAvailable(PlatformIdMacOSArm64);
        // Only two detected platforms can be upgraded on the client: Intel macOS to Apple Silicon,
        // and x64 Linux to arm64. Each upgrade requires its arm64 artifact to be available. Every
        // other platform gets no script, including one already detected as arm64 on the server.
        // The label uses the same primary.download key as the server-side button.
        var linuxArm64Available = IsPlatformAvailable(PlatformIdLinuxArm64);
        var arm64CherryPickHtml = primaryPlatformId switch
        {
            PlatformIdMacOSX64 when macArm64Available
                => Arm64UpgradeScript(DownloadUrl(PlatformIdMacOSArm64), Text("primary.download", ("platform", "macOS (Apple Silicon)")), false),
            PlatformIdLinuxX64 when linuxArm64Available
                => Arm64UpgradeScript(DownloadUrl(PlatformIdLinuxArm64), Text("primary.download", ("platform", "Linux (arm64)")), true),
            _ => string.Empty,
        };

        // Final assembly. Text() results, primaryHtml, notesHtml, HeadLinks, the switcher and the
        // other fragments are inserted unencoded, so each must already be HTML. The last iOS row
        // is a fixed placeholder link outside the DownloadPlatforms loop. The acquisition script
        // is loaded without defer and initialised immediately after.
        return $"""
            <!DOCTYPE html>
            <html lang="{locale.HtmlLang}">
            <head>
              <meta charset="utf-8">
              <meta name="viewport" content="width=device-width, initial-scale=1">
              <title>{Text("page.title", ("version", safeVersion))}</title>
              <meta name="description" content="{Text("page.description")}">
              <meta name="robots" content="index, follow">
              {catalog.HeadLinks(page)}
              <meta property="og:type" content="website">
              <meta property="og:title" content="{Text("page.socialTitle", ("version", safeVersion))}">
              <meta property="og:description" content="{Text("page.socialDescription")}">
              <meta property="og:url" content="{SiteLocaleCatalog.Canonical(page)}">
              <meta property="og:site_name" content="VellaTor">
              <meta name="twitter:card" content="summary">
              <meta name="twitter:title" content="{Text("page.socialTitle", ("version", safeVersion))}">
              <meta name="twitter:description" content="{Text("page.socialDescription")}">
              {structuredDataJsonLd}
              {PageStyles}
            </head>
            <body>
              <p class="logo">Tether<span>Bay</span></p>
              <p class="tagline">{Text("tagline")}</p>
              {localeSwitcher}
              <div class="card">
                <span class="version-badge">v{safeVersion}</span>
                <p class="platform-label">{Text("platformLabel")}</p>
                {primaryHtml}
                {notesHtml}
              </div>
              {firstLaunchHtml}
              <div class="card">
                <p class="steps-heading">{Text("steps.heading")}</p>
                <ol class="steps">
                  <li class="step">
                    <span class="step-num">1</span>
                    <div class="step-body">
                      <p class="step-title">{Text("steps.1.title")}</p>
                      <p class="step-desc">{Text("steps.1.description")}</p>
                    </div>
                  </li>
                  <li class="step">
                    <span class="step-num">2</span>
                    <div class="step-body">
                      <p class="step-title">{Text("steps.2.title")}</p>
                      <p class="step-desc">{Text("steps.2.description")}</p>
                    </div>
                  </li>
                  <li class="step">
                    <span class="step-num">3</span>
                    <div class="step-body">
                      <p class="step-title">{Text("steps.3.title")}</p>
                      <p class="step-desc">{Text("steps.3.description")}</p>
                    </div>
                  </li>
                </ol>
                <p class="steps-note">{Text("steps.note")}</p>
              </div>
              <div class="card other-card">
                <h2>{Text("allPlatforms.heading")}</h2>
                <ul>
                  {otherHtml}
                  <li><a href="#" class="other-link" style="color:var(--muted);cursor:default;">{Text("ios.comingSoon")}</a></li>
                </ul>
              </div>
              <p class="footer">
                <a href="/changelog">{Text("footer.changelog")}</a> &nbsp;&middot;&nbsp;
                <a href="{homeRoute}">{Text("footer.home")}</a>
              </p>
              <script src="/assets/acquisition.js"></script>
              <script>if (window.VellaTorAcquisition) window.VellaTorAcquisition.init(window);</script>
              {CopyScript(text)}
              {arm64CherryPickHtml}
            </body>
            </html>
            """;

        // Copy lookup bound to this page's catalogue entry. The (Name, Value) pairs pass straight
        // through to catalog.Text.
        string Text(string key, params (string Name, string Value)[] values) =>
            catalog.Text(page, key, values);

        // Takes the HttpContext, so the resolved URL can depend on the request. GetInstallPage
        // instead calls ServerHelpers.ResolveDownloadUrl with no context.
        string DownloadUrl(string platformId) =>
            ServerHelpers.ResolveDownloadUrlForRequest(context, downloadUrlTemplate, platformId, latestVersion);

        // Needs a manifest entry for the id with Status exactly "published" and a non-null
        // Artifact, plus a true result from IsDownloadAvailable. Because && short-circuits, the
        // second check runs only when the manifest allows it. Nothing is cached, so one render
        // re-checks the same platform several times.
        bool IsPlatformAvailable(string platformId) =>
            release.Platforms.Any(item =>
                item.Id == platformId &&
                item.Status == "published" &&
                item.Artifact is not null) &&
            ServerHelpers.IsDownloadAvailable(downloadUrlTemplate, downloadsDir, platformId, latestVersion);

        // A platform row links to the localised install page when the
        // catalogue has one; otherwise to the English page, marked as such
        // on a non-default locale.
        string PlatformListItem(string pid, string body)
        {
            // Example: with page locale "de" and a catalogue entry install-android for de, the
            // Android row links to that entry's Route. install-win-x64 with no de entry falls
            // through to /install/win-x64, marked as English.
            var installPage = catalog.Page("install-" + pid, page.LocaleCode);
            if (installPage is not null)
            {
                return $"""<li><a href="{installPage.Route}" class="other-link">{body}</a></li>""";
            }

            // The default locale supplies HtmlLang and Hreflang for the English fallback link. On
            // a default-locale page both extra strings are empty, so the link is plain.
            var defaultLocale = catalog.Locale(catalog.Default.Code);
            var englishNote = page.LocaleCode == defaultLocale.Code
                ? string.Empty
                : $" <span class=\"muted lang-note\" lang=\"{defaultLocale.HtmlLang}\">({text["ui.englishOnly"]})</span>";
            // Carries hreflang, lang and a title on the anchor itself, so the link target's
            // language is announced before it is followed.
            var englishAttributes = page.LocaleCode == defaultLocale.Code
                ? string.Empty
                : $" hreflang=\"{defaultLocale.Hreflang}\" lang=\"{defaultLocale.HtmlLang}\" title=\"{text["ui.englishOnlyTitle"]}\"";
            return $"""<li><a href="/install/{pid}" class="other-link"{englishAttributes}>{body}{englishNote}</a></li>""";
        }
    }

    /// <summary>
    /// True when the request claims an arm64 / aarch64 architecture via the
    /// cooperative Sec-CH-UA-Arch + Sec-CH-UA-Bitness pair. Returns
    /// <c>false</c> when no hint is present (Safari, Firefox, or a
    /// hint-stripping intermediary) AND when the hint explicitly says
    /// x86 / amd64 — caller decides the fallback.
    ///
    /// <paramref name="hintPresent"/> tells the caller which of those two
    /// "false" cases it is, so the caller can keep its existing UA-token
    /// fallback only when the hint is truly missing.
    /// </summary>
    private static bool IsArm64ClientHint(HttpContext context, out bool hintPresent)
    {
        // hintPresent is reset first, so every return path leaves it defined even when neither
        // recognised arch family matches.
        hintPresent = false;
        var headers = context.Request.Headers;
        // Only the first header value is read. Quotes are stripped because these hints arrive as
        // quoted structured-header strings, so a quoted arm becomes arm. A missing header yields
        // an empty string.
        var arch = headers["Sec-CH-UA-Arch"].FirstOrDefault()?.Trim().Trim('"').Trim().ToLowerInvariant() ?? string.Empty;
        var bitness = headers["Sec-CH-UA-Bitness"].FirstOrDefault()?.Trim().Trim('"').Trim().ToLowerInvariant() ?? string.Empty;

        // Example: arch arm with bitness 64, or with no bitness, returns true. Arch arm with
        // bitness 32 sets hintPresent but returns false, so the caller picks x64 and skips its UA
        // tokens.
        if (arch is "arm" or "arm64" or "aarch64")
        {
            hintPresent = true;
            return string.IsNullOrEmpty(bitness) || bitness == "64";
        }

        // An explicit x86-family value also sets hintPresent. That is what stops the caller from
        // trusting an "arm" token found in the UA.
        if (arch is "x86" or "x86_64" or "amd64")
        {
            hintPresent = true;
            return false;
        }

        // Any other value counts as no usable hint.
        return false;
    }

    /// <summary>
    /// Shared <c>&lt;script&gt;</c> emitter for the 1-click primary button
    /// arm64 upgrade. Both Apple Silicon and Linux ARM pages need the
    /// same shape (set href, set label, and on Linux rewrite the
    /// x64 commands in the copyable cards to their arm64 form).
    /// </summary>
    private static string Arm64UpgradeScript(string armUrl, string armLabelHtml, bool isLinux)
    {
        // The label arrives HTML-encoded, but the script assigns it through textContent, where
        // entities would show literally. It is decoded first and then JSON-serialised, so it
        // becomes a quoted JS string literal. Example: "Download for A &amp; B" becomes "Download
        // for A & B" in the button.
        var armLabel = HttpUtility.HtmlDecode(armLabelHtml);
        // Serialize turns each string into a double-quoted, escaped JSON string, which is also a
        // valid JavaScript string literal. Neither value is spliced into the script raw.
        var armUrlJson = JsonSerializer.Serialize(armUrl);
        var armLabelJson = JsonSerializer.Serialize(armLabel);
        // For Linux the script also rewrites every .mac-cmd block, replacing linux-x64 with
        // linux-arm64 and _amd64.deb with _arm64.deb. Example: tar -xzf
        // VellaTor-1.2.0-linux-x64.tar.gz becomes VellaTor-1.2.0-linux-arm64.tar.gz. The C# string
        // doubles the backslash so the JS regex receives \. as a literal dot.
        var linuxCardSwap = isLinux
            ? "document.querySelectorAll('.mac-cmd').forEach(function(el){if(el.textContent){el.textContent=el.textContent.replace(/linux-x64/g,'linux-arm64').replace(/_amd64\\.deb/g,'_arm64.deb');}});"
            : string.Empty;

        // In this raw string {{…}} interpolates and single braces stay literal JavaScript. The
        // script runs only where navigator.userAgentData.getHighEntropyValues exists and applies
        // the same arm test as IsArm64ClientHint, treating empty bitness as 64. It changes the
        // first .card a.btn-primary in document order, which is the primary button because the top
        // card precedes the first-launch cards. Rejections are swallowed, leaving the server's
        // choice.
        return $$"""
        <script>
          (function () {
            if (!navigator.userAgentData || typeof navigator.userAgentData.getHighEntropyValues !== 'function') return;
            navigator.userAgentData.getHighEntropyValues(['architecture', 'bitness']).then(function (v) {
              if (!v) return;
              var arch = (v.architecture || '').toLowerCase();
              var bitness = (v.bitness || '').toLowerCase();
              if ((arch === 'arm' || arch === 'arm64' || arch === 'aarch64') && (!bitness || bitness === '64')) {
                var btn = document.querySelector('.card a.btn-primary');
                if (btn) {
                  btn.setAttribute('href', {{armUrlJson}});
                  btn.textContent = {{armLabelJson}};
                }
                {{linuxCardSwap}}
              }
            }).catch(function () {});
          })();
        </script>
        """;
    }

    /// <returns>
    /// Canonical platform id plus its human-readable label. Recognised
    /// aliases are folded into the canonical id:
    /// <list type="bullet">
    /// <item><c>windows / win / win64 / win-x64</c> → <c>win-x64</c> / <c>Windows</c></item>
    /// <item><c>osx / macos / mac / osx-arm64 / apple-silicon</c> → <c>osx-arm64</c> / <c>macOS (Apple Silicon)</c></item>
    /// <item><c>osx-x64 / mac-intel</c> → <c>osx-x64</c> / <c>macOS (Intel)</c></item>
    /// <item><c>linux / linux-x64</c> → <c>linux-x64</c> / <c>Linux (x64)</c></item>
    /// <item><c>aarch64 / arm64 / linux-arm64 / linux-aarch64</c> → <c>linux-arm64</c> / <c>Linux (arm64)</c></item>
    /// <item><c>android / apk</c> → <c>android</c> / <c>Android</c></item>
    /// <item><c>ios / iphone / ipad</c> → <c>ios</c> / <c>iOS</c></item>
    /// </list>
    /// Anything else → empty id and empty label.
    /// </returns>
    private static (string PlatformId, string Label) ResolvePlatform(string slug)
    {
        // Matching ignores case and surrounding whitespace, and null becomes empty. The switch
        // also accepts macos-arm64 and macos-intel. Bare mac, osx and macos resolve to Apple
        // Silicon; bare arm64 or aarch64 resolve to Linux, never macOS. An empty id tells
        // GetInstallPage to show the platform picker.
        return (slug ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "windows" or "win-x64" or "win" or "win64"
                => (PlatformIdWin, "Windows"),
            "mac" or "osx" or "macos" or "osx-arm64" or "macos-arm64" or "apple-silicon"
                => (PlatformIdMacOSArm64, "macOS (Apple Silicon)"),
            "osx-x64" or "mac-intel" or "macos-intel"
                => (PlatformIdMacOSX64, "macOS (Intel)"),
            "linux" or "linux-x64"
                => (PlatformIdLinuxX64, "Linux (x64)"),
            "aarch64" or "arm64" or "linux-arm64" or "linux-aarch64"
                => (PlatformIdLinuxArm64, "Linux (arm64)"),
            "android" or "apk"
                => (PlatformIdAndroid, "Android"),
            "ios" or "iphone" or "ipad"
                => (PlatformIdIos, "iOS"),
            _ => (string.Empty, string.Empty),
        };
    }

    /// <summary>
    /// First-launch cards for Linux: the one-line installer, the manual
    /// tarball steps and, when a .deb is published, the package card.
    /// </summary>
    private static string LinuxCard(string rid, string version, string debHref, InstructionText text)
    {
        // The one-liner uses a fixed host and takes no base parameter. The tar commands
        // interpolate version and rid, so rid linux-arm64 with version 1.2.0 gives
        // VellaTor-1.2.0-linux-arm64.tar.gz. The client-side arm64 script relies on the linux-x64
        // token appearing in these .mac-cmd blocks. The oneliner id is what the copy button passes
        // to tbCopy.
        var quickCard = $"""
            <div class="card mac-note">
              <p class="steps-heading">{text["firstLaunch.linux.fast.heading"]}</p>
              <p class="mac-desc">{text["firstLaunch.linux.fast.description"]}</p>
              <div class="oneliner-row">
                <code class="mac-cmd" id="oneliner">curl -fsSL https://vellator.example/get.sh | sh</code>
                <button type="button" class="copy-btn" onclick="tbCopy('oneliner', this)">{text["ui.copy"]}</button>
              </div>
              <p class="mac-desc" style="margin-top:14px;margin-bottom:0;">{text["firstLaunch.linux.fast.manualHint"]}</p>
            </div>
            <div class="card mac-note">
              <p class="steps-heading">{text["firstLaunch.linux.manual.heading"]}</p>
              <p class="mac-desc">{text["firstLaunch.linux.manual.description"]}</p>
              <ol class="steps">
                <li class="step">
                  <span class="step-num">A</span>
                  <div class="step-body">
                    <p class="step-title">{text["firstLaunch.linux.a.title"]}</p>
                    <p class="step-desc">{text["firstLaunch.linux.a.description"]}</p>
                    <code class="mac-cmd">tar -xzf VellaTor-{version}-{rid}.tar.gz</code>
                  </div>
                </li>
                <li class="step">
                  <span class="step-num">B</span>
                  <div class="step-body">
                    <p class="step-title">{text["firstLaunch.linux.b.title"]}</p>
                    <p class="step-desc">{text["firstLaunch.linux.b.description"]}</p>
                    <code class="mac-cmd">./VellaTor-{version}-{rid}/VellaTor.Launcher.Cross</code>
                  </div>
                </li>
              </ol>
            </div>
            """;

        // With no .deb link the package card is left out entirely. DebHref returns empty when the
        // platform has no package or it cannot be found.
        if (string.IsNullOrEmpty(debHref)) return quickCard;

        // Debian's own architecture vocabulary.
        var debArch = rid == PlatformIdLinuxArm64 ? "arm64" : "amd64";
        // Example: rid linux-x64 with version 1.2.0 gives button arch amd64 and the command sudo
        // apt install ./vellator_1.2.0_amd64.deb. The _amd64.deb suffix is what the arm64 script
        // rewrites in the command block.
        return quickCard + "\n" + $"""
            <div class="card mac-note">
              <p class="steps-heading">{text["firstLaunch.linux.deb.heading"]}</p>
              <p class="mac-desc">{text["firstLaunch.linux.deb.description"]}</p>
              <a href="{debHref}" class="btn-primary" style="margin-top:4px;">{text.Get("firstLaunch.linux.deb.button", ("arch", debArch))}</a>
              <code class="mac-cmd" style="margin-top:12px;">sudo apt install ./vellator_{version}_{debArch}.deb</code>
            </div>
            """;
    }

    /// <summary>
    /// Page-level copy helper for the first-launch guide's copyable
    /// command blocks. Only the localised "copied" label is interpolated,
    /// as a JSON string literal.
    /// </summary>
    private static string CopyScript(InstructionText text)
    {
        // Defines the global tbCopy(id, btn) used by every copy button. It copies the element's
        // innerText, preferring the asynchronous Clipboard API. When the API is missing or
        // rejects, it falls back to a hidden textarea and execCommand('copy'). On success the
        // button shows the localised copied label for 1600 ms, then restores its old text.
        // fallback is a function declaration, hoisted within tbCopy, so it can be called above its
        // position. If both paths fail, nothing changes on screen.
        return "<script>\n" +
               "  function tbCopy(id, btn) {\n" +
               "    var el = document.getElementById(id);\n" +
               "    if (!el) return;\n" +
               "    var text = el.innerText;\n" +
               "    function done() {\n" +
               "      var old = btn.textContent;\n" +
               $"      btn.textContent = {JsonSerializer.Serialize(text["ui.copied"])};\n" +
               "      btn.classList.add('copied');\n" +
               "      setTimeout(function () { btn.textContent = old; btn.classList.remove('copied'); }, 1600);\n" +
               "    }\n" +
               "    if (navigator.clipboard && navigator.clipboard.writeText) {\n" +
               "      navigator.clipboard.writeText(text).then(done, function () { fallback(text, done); });\n" +
               "    } else {\n" +
               "      fallback(text, done);\n" +
               "    }\n" +
               "    function fallback(t, cb) {\n" +
               "      var ta = document.createElement('textarea');\n" +
               "      ta.value = t; ta.style.position = 'fixed'; ta.style.opacity = '0';\n" +
               "      document.body.appendChild(ta); ta.select();\n" +
               "      try { document.execCommand('copy'); cb(); } catch (e) {}\n" +
               "      document.body.removeChild(ta);\n" +
               "    }\n" +
               "  }\n" +
               "</script>";
    }

    /// <summary>
    /// Resolves the public URL of the platform's .deb package. Returns the
    /// empty string when no such package exists for the platform or it is
    /// not available.
    ///
    /// Sources, in priority order:
    /// 1. <c>VELLATOR_DOWNLOAD_URL_TEMPLATE</c> env set → the public
    ///    <c>/downloads/&lt;filename&gt;</c> URL.
    /// 2. The file is present in <c>downloadsDir</c> → the same URL.
    /// 3. Both miss → empty string, and the card is left out.
    /// </summary>
    private static string DebHref(string downloadUrlTemplate, string downloadsDir, string platform, string version)
    {
        // An empty file name from ServerHelpers.DebFileName means the platform has no .deb
        // package, so nothing is probed.
        var fileName = ServerHelpers.DebFileName(platform, version);
        if (string.IsNullOrEmpty(fileName)) return string.Empty;
        if (!string.IsNullOrWhiteSpace(downloadUrlTemplate))
            return $"https://vellator.example/downloads/{fileName}";

        // Path.Combine throws on a null downloadsDir. The catch turns that, and any other failure
        // while probing, into the empty string, which hides the package card.
        try
        {
            return File.Exists(Path.Combine(downloadsDir, fileName))
                ? $"https://vellator.example/downloads/{fileName}"
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the platform's first-launch cards, or an empty string for iOS and any unrecognised
    /// id.
    /// </summary>
    private static string FirstLaunchCard(
        string platformId,
        string version,
        string debHref,
        InstructionText text,
        string installerScriptBaseUrl = "https://vellator.example")
    {
        // The version is HTML-encoded before it reaches the verification
        // note, even though it comes from the server's release manifest.
        var verifyNoteHtml = text.Get(
            "verify.note",
            ("releaseHref", $"/releases/{HttpUtility.HtmlEncode(version)}/"),
            ("version", HttpUtility.HtmlEncode(version)));

        // verifyNoteHtml is shared by the macOS, Windows and Android manual cards; the Linux cards
        // built by LinuxCard do not show it. installerScriptBaseUrl reaches only the macOS and
        // Windows one-liners, which pipe get.sh into sh and get.ps1 into iex. Both macOS ids share
        // one card, so it names no architecture.
        var htmlTemplate = platformId switch
        {
            PlatformIdMacOSArm64 or PlatformIdMacOSX64 => $"""
                <div class="card mac-note">
                  <p class="steps-heading">{text["firstLaunch.mac.fast.heading"]}</p>
                  <p class="mac-desc">{text["firstLaunch.mac.fast.description"]}</p>
                  <div class="oneliner-row">
                    <code class="mac-cmd" id="oneliner">curl -fsSL {installerScriptBaseUrl}/get.sh | sh</code>
                    <button type="button" class="copy-btn" onclick="tbCopy('oneliner', this)">{text["ui.copy"]}</button>
                  </div>
                  <p class="mac-desc" style="margin-top:14px;margin-bottom:0;">{text["firstLaunch.mac.fast.manualHint"]}</p>
                </div>
                <div class="card mac-note">
                  <p class="steps-heading">{text["firstLaunch.mac.manual.heading"]}</p>
                  <p class="mac-desc">{text["firstLaunch.mac.manual.description"]}</p>
                  <p class="mac-desc beta-note">{verifyNoteHtml}</p>
                  <ol class="steps">
                    <li class="step">
                      <span class="step-num">A</span>
                      <div class="step-body">
                        <p class="step-title">{text["firstLaunch.mac.a.title"]}</p>
                        <p class="step-desc">{text["firstLaunch.mac.a.description"]}</p>
                      </div>
                    </li>
                    <li class="step">
                      <span class="step-num">B</span>
                      <div class="step-body">
                        <p class="step-title">{text["firstLaunch.mac.b.title"]}</p>
                        <p class="step-desc">{text["firstLaunch.mac.b.description"]}</p>
                      </div>
                    </li>
                    <li class="step">
                      <span class="step-num">C</span>
                      <div class="step-body">
                        <p class="step-title">{text["firstLaunch.mac.c.title"]}</p>
                        <p class="step-desc">{text["firstLaunch.mac.c.description"]}</p>
                        <code class="mac-cmd">xattr -dr com.apple.quarantine /Applications/VellaTor.app</code>
                      </div>
                    </li>
                  </ol>
                </div>
                """,
            PlatformIdWin => $"""
                <div class="card mac-note">
                  <p class="steps-heading">{text["firstLaunch.win.fast.heading"]}</p>
                  <p class="mac-desc">{text["firstLaunch.win.fast.description"]}</p>
                  <div class="oneliner-row">
                    <code class="mac-cmd" id="oneliner">irm {installerScriptBaseUrl}/get.ps1 | iex</code>
                    <button type="button" class="copy-btn" onclick="tbCopy('oneliner', this)">{text["ui.copy"]}</button>
                  </div>
                  <p class="mac-desc" style="margin-top:14px;margin-bottom:0;">{text["firstLaunch.win.fast.manualHint"]}</p>
                </div>
                <div class="card mac-note">
                  <p class="steps-heading">{text["firstLaunch.win.manual.heading"]}</p>
                  <p class="mac-desc">{text["firstLaunch.win.manual.description"]}</p>
                  <p class="mac-desc beta-note">{verifyNoteHtml}</p>
                  <ol class="steps">
                    <li class="step">
                      <span class="step-num">A</span>
                      <div class="step-body">
                        <p class="step-title">{text["firstLaunch.win.a.title"]}</p>
                        <p class="step-desc">{text["firstLaunch.win.a.description"]}</p>
                      </div>
                    </li>
                    <li class="step">
                      <span class="step-num">B</span>
                      <div class="step-body">
                        <p class="step-title">{text["firstLaunch.win.b.title"]}</p>
                        <p class="step-desc">{text["firstLaunch.win.b.description"]}</p>
                      </div>
                    </li>
                  </ol>
                </div>
                """,
            // Both Linux arches share one copyable card parameterised by rid.
            PlatformIdLinuxX64 or PlatformIdLinuxArm64 => LinuxCard(platformId, version, debHref, text),
            PlatformIdAndroid => $"""
                <div class="card mac-note">
                  <p class="steps-heading">{text["firstLaunch.android.heading"]}</p>
                  <p class="mac-desc">{text["firstLaunch.android.description"]}</p>
                  <p class="mac-desc beta-note">{verifyNoteHtml}</p>
                  <ol class="steps">
                    <li class="step">
                      <span class="step-num">A</span>
                      <div class="step-body">
                        <p class="step-title">{text["firstLaunch.android.a.title"]}</p>
                        <p class="step-desc">{text["firstLaunch.android.a.description"]}</p>
                      </div>
                    </li>
                    <li class="step">
                      <span class="step-num">B</span>
                      <div class="step-body">
                        <p class="step-title">{text["firstLaunch.android.b.title"]}</p>
                        <p class="step-desc">{text["firstLaunch.android.b.description"]}</p>
                      </div>
                    </li>
                  </ol>
                </div>
                """,
            _ => ""
        };
        return htmlTemplate;
    }

    /// <summary>
    /// Convenience overload that renders the install page in the catalogue's default locale.
    /// </summary>
    internal static string GetInstallPage(string slug, string downloadsDir, ReleaseManifest release)
    {
        return GetInstallPage(
            slug,
            downloadsDir,
            release,
            SiteLocales.Catalog.Default.Code,
            SiteLocales.Catalog);
    }

    internal static string GetInstallPage(
        string slug,
        string downloadsDir,
        ReleaseManifest release,
        string localeCode,
        SiteLocaleCatalog catalog)
    {
        var version = release.Version;
        // Read on every render, like the download page. It drives both the availability check and
        // the direct download URL below.
        var downloadUrlTemplate = Environment.GetEnvironmentVariable("VELLATOR_DOWNLOAD_URL_TEMPLATE");

        // Example: slug " Win " resolves to win-x64 and Windows. A slug matching no alias resolves
        // to empty ids and gets the picker.
        var (platformId, platformLabel) = ResolvePlatform(slug);
        var safeVersion = HttpUtility.HtmlEncode(version);

        // The picker returns before any catalogue lookup, so it is always English and marked
        // noindex. It links the six downloadable platforms by canonical id. It carries its own
        // inline copy of the styles rather than PageStyles, so a style change must be made in both
        // places.
        if (string.IsNullOrEmpty(platformId))
        {
            // Neutral platform picker for an unrecognised slug.
            return """
            <!DOCTYPE html>
            <html lang="en">
            <head>
              <meta charset="utf-8">
              <meta name="viewport" content="width=device-width, initial-scale=1">
              <title>Install VellaTor</title>
              <meta name="robots" content="noindex">
              <style>
              *, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }
              :root {
                --bg: #0d0f12;
                --surface: #161a1f;
                --border: #252a31;
                --accent: #4f8ef7;
                --accent-hover: #3a7ae8;
                --text: #e2e6ea;
                --muted: #8b95a1;
                --radius: 10px;
              }
              body {
                background: var(--bg);
                color: var(--text);
                font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
                min-height: 100vh;
                display: flex;
                flex-direction: column;
                align-items: center;
                padding: 48px 16px 64px;
              }
              .logo { font-size: 1.6rem; font-weight: 700; letter-spacing: -0.5px; color: var(--text); margin-bottom: 8px; }
              .logo a { color: inherit; text-decoration: none; }
              .logo span { color: var(--accent); }
              .tagline { color: var(--muted); font-size: 0.95rem; font-weight: 400; margin-top: 0; margin-bottom: 48px; text-align: center; }
              .card {
                background: var(--surface);
                border: 1px solid var(--border);
                border-radius: var(--radius);
                padding: 36px 32px;
                width: 100%;
                max-width: 520px;
                margin-bottom: 24px;
              }
              .version-badge {
                display: inline-block;
                background: #1e2a3a;
                color: var(--accent);
                font-size: 0.78rem;
                font-weight: 600;
                padding: 3px 10px;
                border-radius: 20px;
                margin-bottom: 20px;
                border: 1px solid #2a3f5f;
              }
              .platform-label { font-size: 0.8rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 12px; }
              .btn-primary {
                display: block;
                width: 100%;
                padding: 14px 24px;
                background: var(--accent);
                color: #fff;
                font-size: 1rem;
                font-weight: 600;
                text-decoration: none;
                border-radius: var(--radius);
                text-align: center;
                transition: background 0.15s;
              }
              .btn-primary:hover { background: var(--accent-hover); }
              .btn-secondary {
                display: block; width: 100%; padding: 12px 24px; margin-top: 10px;
                color: var(--accent); border: 1px solid var(--accent); border-radius: var(--radius);
                text-align: center; text-decoration: none; font-weight: 600;
              }
              .btn-secondary:hover { background: #15243a; }
              .btn-disabled, .btn-disabled:hover {
                background: #1b2128; color: var(--muted);
                border: 1px dashed var(--border); cursor: not-allowed;
              }
              .note { color: var(--muted); font-size: 0.85rem; margin-top: 12px; }
              .release-notes { margin-top: 20px; padding-top: 20px; border-top: 1px solid var(--border); }
              .release-notes h3 { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 8px; }
              .release-notes p { font-size: 0.9rem; color: var(--text); line-height: 1.55; white-space: pre-line; }
              .other-card h2 { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 14px; }
              .other-card ul { list-style: none; }
              .other-card li { margin-bottom: 10px; }
              .other-link { color: var(--accent); text-decoration: none; font-size: 0.95rem; }
              .other-link:hover { text-decoration: underline; }
              .other-link .muted { color: var(--muted); }
              .other-unavailable { color: var(--muted); cursor: default; }
              .other-unavailable:hover { text-decoration: none; }
              .steps-heading { font-size: 0.85rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.8px; margin-bottom: 20px; }
              .steps { list-style: none; display: flex; flex-direction: column; gap: 16px; }
              .step { display: flex; align-items: flex-start; gap: 16px; }
              .step-num {
                flex-shrink: 0;
                width: 28px; height: 28px;
                border-radius: 50%;
                background: #1e2a3a;
                border: 1px solid #2a3f5f;
                color: var(--accent);
                font-size: 0.82rem;
                font-weight: 700;
                display: flex; align-items: center; justify-content: center;
              }
              .step-body { padding-top: 4px; }
              .step-title { font-size: 0.95rem; font-weight: 600; color: var(--text); margin-bottom: 2px; }
              .step-desc { font-size: 0.85rem; color: var(--muted); line-height: 1.5; }
              .step-desc strong { color: var(--text); }
              .steps-note { margin-top: 18px; padding-top: 16px; border-top: 1px solid var(--border); font-size: 0.83rem; color: var(--muted); line-height: 1.5; }
              .footer { color: var(--muted); font-size: 0.82rem; margin-top: 24px; text-align: center; }
              .footer a { color: var(--accent); text-decoration: none; }
              .footer a:hover { text-decoration: underline; }
              .mac-note { border-color: #3a3320; background: linear-gradient(180deg, #1a1710 0%, var(--surface) 70%); }
              .mac-desc { font-size: 0.85rem; color: var(--muted); line-height: 1.5; margin-bottom: 18px; }
              /* Ordinary links, laid out as a row. Without this the switcher
                 inherits the default <ul> and renders as overlapping bullets. */
              .language-switcher { margin: 0 0 22px; }
              .language-switcher ul { list-style: none; margin: 0; padding: 0; display: flex; gap: 14px; justify-content: center; flex-wrap: wrap; }
              .language-switcher a { font-size: 0.85rem; color: var(--muted); text-decoration: none; }
              .language-switcher a:hover { text-decoration: underline; }
              .language-switcher a.is-current { color: var(--text); font-weight: 600; }
              /* A disclosure, not decoration: it marks copy whose language
                 differs from the page, or a boundary the beta cannot promise. */
              .lang-note { font-size: 0.8rem; color: var(--muted); font-style: italic; }
              .beta-note { border-left: 2px solid var(--muted); padding-left: 10px; }
              .beta-note a, .lang-note a { color: inherit; }
              .mac-desc strong { color: var(--text); }
              .mac-cmd {
                display: block; margin-top: 8px; padding: 9px 12px;
                background: #0d0f12; border: 1px solid var(--border); border-radius: 7px;
                font-family: ui-monospace, SFMono-Regular, Menlo, monospace;
                font-size: 0.8rem; color: #cdd6e0; word-break: break-all;
              }
              .oneliner-row { display: flex; gap: 8px; align-items: stretch; margin-top: 8px; }
              .oneliner-row .mac-cmd { flex: 1; margin-top: 0; }
              .copy-btn {
                flex-shrink: 0; padding: 0 14px; border-radius: 7px; cursor: pointer;
                border: 1px solid #2a3f5f; background: #1e2a3a; color: var(--accent);
                font-size: 0.8rem; font-weight: 600;
              }
              .copy-btn:hover { background: #24344a; }
              .copy-btn.copied { color: #7ee0a0; border-color: #2f5f3f; background: #16281c; }
              .install-back { display: inline-block; margin-top: 8px; color: var(--accent); text-decoration: none; font-size: 0.9rem; }
              .install-back:hover { text-decoration: underline; }
              @media (max-width: 540px) { .card { padding: 24px 18px; } }
            </style>
            </head>
            <body>
              <p class="logo"><a href="/">Tether<span>Bay</span></a></p>
              <p class="tagline">Choose your platform</p>
              <div class="card other-card">
                <h2>Installation instructions by platform</h2>
                <ul>
                  <li><a href="/install/win-x64" class="other-link">Windows</a></li>
                  <li><a href="/install/osx-arm64" class="other-link">macOS (Apple Silicon)</a></li>
                  <li><a href="/install/osx-x64" class="other-link">macOS (Intel)</a></li>
                  <li><a href="/install/linux-x64" class="other-link">Linux (x64)</a></li>
                  <li><a href="/install/linux-arm64" class="other-link">Linux (arm64)</a></li>
                  <li><a href="/install/android" class="other-link">Android</a></li>
                </ul>
              </div>
              <p class="footer"><a href="/download">&#8592; Download page</a></p>
            </body>
            </html>
            """;
        }

        // From here platformId is canonical, so the label is encoded once and reused throughout.
        var safePlat = HttpUtility.HtmlEncode(platformLabel);
        var isIOS = platformId == PlatformIdIos;
        // Same test as the download page's IsPlatformAvailable, written inline because that helper
        // is local to GetDownloadPage. Both halves must pass.
        var isAvailable = release.Platforms.Any(item =>
                              item.Id == platformId &&
                              item.Status == "published" &&
                              item.Artifact is not null) &&
                          ServerHelpers.IsDownloadAvailable(downloadUrlTemplate, downloadsDir, platformId, version);

        // Page chrome comes from the install-android catalogue entry. Only
        // the Android route has localised entries; every other platform
        // uses the default-locale chrome, parameterised by the platform.
        var installPage = platformId == PlatformIdAndroid ? catalog.Page("install-android", localeCode) : null;
        // Example: slug win-x64 with localeCode de gives installPage null, so strings is the
        // default-locale install-android entry and the page renders in the default language. Slug
        // android with de uses the de entry when the catalogue has one. A missing default entry
        // throws, failing the request.
        SiteCorePage strings = installPage ?? catalog.Page("install-android", catalog.Default.Code)
            ?? throw new InvalidOperationException("the default-locale install page chrome is required");
        // The locale comes from the chrome actually used rather than from localeCode, so html lang
        // always matches the copy on the page.
        var locale = catalog.Locale(strings.LocaleCode);

        string primaryHtml;
        // As on the download page, iOS is tested before availability and always shows the disabled
        // "coming soon" button.
        if (isIOS)
        {
            primaryHtml = $"""<span class="btn-primary btn-disabled">{Text("install.comingSoon", ("platform", safePlat))}</span>""" +
                          $"""<p class="note">{Text("install.comingSoonNote")}</p>""";
        }
        else if (isAvailable)
        {
            // Unlike the download page, the URL here is resolved without the HttpContext.
            primaryHtml = $"""<a href="{ServerHelpers.ResolveDownloadUrl(downloadUrlTemplate, platformId, version)}" class="btn-primary">{Text("install.download", ("platform", safePlat))}</a>""";
        }
        else
        {
            primaryHtml = $"""<span class="btn-primary btn-disabled">{Text("install.unavailable", ("platform", safePlat), ("version", safeVersion))}</span>""" +
                          $"""<p class="note">{Text("install.unavailableNote", ("platform", safePlat), ("version", safeVersion))}</p>""";
        }

        // Fixed host for the installer one-liners and the default canonical. The fallback-ingress
        // choice made on the download page is not applied here.
        var safeScriptDomain = "https://vellator.example";
        // Unlike the download page, the first-launch cards render even when the artifact is
        // unavailable. For iOS they are empty.
        var firstLaunchHtml = FirstLaunchCard(
            platformId,
            version,
            DebHref(downloadUrlTemplate, downloadsDir, platformId, version),
            new InstructionText(catalog, strings),
            safeScriptDomain);

        // canonical uses the resolved id, so every alias collapses to one URL. /install/win,
        // /install/windows and /install/win64 all name /install/win-x64 as canonical.
        var canonical = installPage is null
            ? $"{safeScriptDomain}/install/{platformId}"
            : SiteLocaleCatalog.Canonical(installPage);
        // Without its own entry the page carries the English canonical
        // itself.
        var alternates = installPage is null
            ? $"""<link rel="canonical" href="{canonical}">"""
            : catalog.HeadLinks(installPage);

        // Home and the footer's download link are looked up in the chrome's locale, each falling
        // back to a fixed route when absent.
        var homeRoute = catalog.Page("home", locale.Code)?.Route ?? "/";
        // The switcher appears only when a localised entry exists, which the lookup above allows
        // only for Android.
        var localeSwitcher = installPage is null
            ? string.Empty
            : catalog.LanguageSwitcher(installPage);
        // acquisition.js is loaded with defer here. Deferred scripts run before DOMContentLoaded,
        // so waiting for that event ensures VellaTorAcquisition exists before init. The download
        // page loads the script without defer and calls init inline right after it.
        const string acquisitionInitScript =
            "<script>document.addEventListener('DOMContentLoaded',function(){if(window.VellaTorAcquisition)window.VellaTorAcquisition.init(window);});</script>";

        // The three steps and the footer reuse the download page's copy keys, resolved against the
        // install chrome. Catalogue copy and primaryHtml are inserted unencoded, while the version
        // and platform label are encoded.
        return $"""
            <!DOCTYPE html>
            <html lang="{locale.HtmlLang}">
            <head>
              <meta charset="utf-8">
              <meta name="viewport" content="width=device-width, initial-scale=1">
              <title>{Text("page.title", ("version", safeVersion), ("platform", safePlat))}</title>
              <meta name="description" content="{Text("page.description", ("platform", safePlat))}">
              <meta name="robots" content="index, follow">
              {alternates}
              <meta property="og:type" content="website">
              <meta property="og:title" content="{Text("page.socialTitle", ("platform", safePlat))}">
              <meta property="og:url" content="{canonical}">
              {PageStyles}
            </head>
            <body>
              <p class="logo"><a href="{homeRoute}">Tether<span>Bay</span></a></p>
              <h1 class="tagline">{Text("install.heading", ("platform", safePlat))}</h1>
              {localeSwitcher}
              <div class="card">
                <span class="version-badge">v{safeVersion}</span>
                <p class="platform-label">{safePlat}</p>
                {primaryHtml}
              </div>
              {firstLaunchHtml}
              <div class="card">
                <p class="steps-heading">{Text("steps.heading")}</p>
                <ol class="steps">
                  <li class="step">
                    <span class="step-num">1</span>
                    <div class="step-body">
                      <p class="step-title">{Text("steps.1.title")}</p>
                      <p class="step-desc">{Text("steps.1.description")}</p>
                    </div>
                  </li>
                  <li class="step">
                    <span class="step-num">2</span>
                    <div class="step-body">
                      <p class="step-title">{Text("steps.2.title")}</p>
                      <p class="step-desc">{Text("steps.2.description")}</p>
                    </div>
                  </li>
                  <li class="step">
                    <span class="step-num">3</span>
                    <div class="step-body">
                      <p class="step-title">{Text("steps.3.title")}</p>
                      <p class="step-desc">{Text("steps.3.description")}</p>
                    </div>
                  </li>
                </ol>
                <p class="steps-note">{Text("steps.note")}</p>
              </div>
              <p class="footer">
                <a href="{catalog.Page("download", locale.Code)?.Route ?? "/download"}">{Text("footer.allPlatforms")}</a> &nbsp;&middot;&nbsp;
                <a href="/changelog">{Text("footer.changelog")}</a> &nbsp;&middot;&nbsp;
                <a href="{homeRoute}">{Text("footer.home")}</a>
              </p>
              <script src="/assets/acquisition.js" defer></script>
              {acquisitionInitScript}
              {CopyScript(new InstructionText(catalog, strings))}
            </body>
            </html>
            """;

        // Bound to strings, so every key used on this page must exist in the install-android
        // chrome, even for non-Android platforms.
        string Text(string key, params (string Name, string Value)[] values) =>
            catalog.Text(strings, key, values);
    }

    internal static string GetChangelogPage(string changelogPath)
    {
        string markdown;
        try
        {
            // The path is checked and read on every request. An existing but empty file renders an
            // empty content area: splitting "" yields one blank line, which the parser skips.
            markdown = File.Exists(changelogPath)
                ? File.ReadAllText(changelogPath)
                : FallbackChangelog;
        }
        catch
        {
            // Any exception from the existence check or the read, such as a permission error,
            // falls back to the built-in changelog rather than failing the page.
            markdown = FallbackChangelog;
        }

        // The parser's output is inserted into the $$ raw string through {{html}}, where single
        // CSS braces stay literal.
        var html = ParseMarkdownToHtml(markdown);

        // STORED-XSS: `html` flows from ParseMarkdownToHtml against
        // server-controlled changelog markdown; every line passes through
        // HttpUtility.HtmlEncode before any tag emission.
        return $$"""
        <!DOCTYPE html>
        <html lang="en">
        <head>
          <meta charset="utf-8">
          <meta name="viewport" content="width=device-width, initial-scale=1">
          <title>VellaTor Changelog</title>
          <meta name="description" content="VellaTor release history and what&#39;s new in each version.">
          <meta name="robots" content="index, follow">
          <meta property="og:type" content="website">
          <meta property="og:title" content="VellaTor Changelog">
          <meta property="og:description" content="VellaTor release history and version notes.">
          <meta property="og:url" content="https://vellator.example/changelog">
          <style>
            *, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }
            :root {
              --bg: #0d0f12;
              --surface: #161a1f;
              --border: #252a31;
              --accent: #4f8ef7;
              --text: #e2e6ea;
              --muted: #8b95a1;
              --code-bg: #1a1e24;
              --radius: 10px;
            }
            body {
              background: var(--bg);
              color: var(--text);
              font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
              min-height: 100vh;
              display: flex;
              flex-direction: column;
              align-items: center;
              padding: 48px 16px 80px;
            }
            .logo { font-size: 1.4rem; font-weight: 700; color: var(--text); margin-bottom: 6px; }
            .logo span { color: var(--accent); }
            .page-title { color: var(--muted); font-size: 0.9rem; margin-bottom: 40px; }
            .content { width: 100%; max-width: 680px; }
            .content h1 { font-size: 1.6rem; font-weight: 700; margin-bottom: 28px; color: var(--text); }
            .content h2 {
              font-size: 1.15rem;
              font-weight: 600;
              color: var(--accent);
              margin-top: 36px;
              margin-bottom: 14px;
              padding-bottom: 8px;
              border-bottom: 1px solid var(--border);
            }
            .content h3 { font-size: 1rem; font-weight: 600; color: var(--text); margin-top: 20px; margin-bottom: 10px; }
            .content p { line-height: 1.65; color: var(--text); margin-bottom: 12px; }
            .content ul { padding-left: 20px; margin-bottom: 12px; }
            .content li { line-height: 1.65; margin-bottom: 6px; color: var(--text); }
            .content code {
              background: var(--code-bg);
              padding: 2px 6px;
              border-radius: 4px;
              font-family: 'Fira Code', 'Cascadia Code', Consolas, monospace;
              font-size: 0.88em;
              color: #a8d8a8;
            }
            .content pre {
              background: var(--code-bg);
              border: 1px solid var(--border);
              border-radius: var(--radius);
              padding: 16px;
              overflow-x: auto;
              margin-bottom: 16px;
            }
            .content pre code { background: none; padding: 0; font-size: 0.9em; }
            .content strong { color: var(--text); font-weight: 600; }
            .content a { color: var(--accent); text-decoration: none; }
            .content a:hover { text-decoration: underline; }
            .footer { color: var(--muted); font-size: 0.82rem; margin-top: 40px; text-align: center; }
            .footer a { color: var(--accent); text-decoration: none; }
            .footer a:hover { text-decoration: underline; }
            @media (max-width: 720px) { .content { padding: 0 4px; } }
          </style>
        </head>
        <body>
          <p class="logo">Tether<span>Bay</span></p>
          <p class="page-title">Release History</p>
          <div class="content">
            {{html}}
          </div>
          <p class="footer">
            <a href="/download">Download VellaTor</a> &nbsp;&middot;&nbsp;
            <a href="/">vellator.example</a>
          </p>
        </body>
        </html>
        """;
    }

    internal static string GetDeleteAccountPage()
    {
        // A static three-step page; it is a plain raw string, so CSS and JS braces need no
        // doubling. Step 1 posts the trimmed email to /account/delete/request-otp and advances
        // without reading the response, keeping the email in userEmail. Step 2 posts that email
        // with the code to /account/delete/confirm. A 204 shows step 3, a 400 reads the JSON error
        // code (defaulting to invalid_code), and any other status shows a general message. Only
        // one .step is active at a time.
        return """
            <!DOCTYPE html>
            <html lang="en">
            <head>
              <meta charset="utf-8">
              <meta name="viewport" content="width=device-width, initial-scale=1">
              <title>Delete Account &#8212; VellaTor</title>
              <meta name="description" content="Request permanent deletion of your VellaTor account. Learn what is removed, which records may be retained, and why local files remain on your devices.">
              <meta name="robots" content="index, follow">
              <style>
                *, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }
                :root {
                  --bg: #0d0f12;
                  --surface: #161a1f;
                  --border: #252a31;
                  --accent: #4f8ef7;
                  --accent-hover: #3a7ae8;
                  --danger: #e05252;
                  --danger-hover: #c93e3e;
                  --danger-bg: #2a1818;
                  --danger-border: #4a2222;
                  --text: #e2e6ea;
                  --muted: #8b95a1;
                  --radius: 10px;
                }
                body {
                  background: var(--bg);
                  color: var(--text);
                  font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
                  min-height: 100vh;
                  display: flex;
                  flex-direction: column;
                  align-items: center;
                  padding: 48px 16px 64px;
                }
                .logo { font-size: 1.6rem; font-weight: 700; letter-spacing: -0.5px; color: var(--text); margin-bottom: 8px; }
                .logo span { color: var(--accent); }
                .tagline { color: var(--muted); font-size: 0.95rem; margin-bottom: 48px; }
                .card {
                  background: var(--surface);
                  border: 1px solid var(--border);
                  border-radius: var(--radius);
                  padding: 36px 32px;
                  width: 100%;
                  max-width: 480px;
                }
                h1 { font-size: 1.3rem; font-weight: 700; color: var(--text); margin-bottom: 8px; }
                .subtitle { font-size: 0.92rem; color: var(--muted); margin-bottom: 28px; line-height: 1.55; }
                label { display: block; font-size: 0.82rem; color: var(--muted); text-transform: uppercase; letter-spacing: 0.7px; margin-bottom: 8px; }
                input[type="email"], input[type="text"] {
                  width: 100%;
                  background: #0d0f12;
                  border: 1px solid var(--border);
                  border-radius: 8px;
                  padding: 11px 14px;
                  color: var(--text);
                  font-size: 1rem;
                  outline: none;
                  transition: border-color 0.15s;
                  margin-bottom: 18px;
                }
                input[type="email"]:focus, input[type="text"]:focus { border-color: var(--accent); }
                .btn {
                  display: block;
                  width: 100%;
                  padding: 13px 24px;
                  font-size: 1rem;
                  font-weight: 600;
                  border: none;
                  border-radius: var(--radius);
                  cursor: pointer;
                  transition: background 0.15s;
                }
                .btn-primary { background: var(--accent); color: #fff; }
                .btn-primary:hover { background: var(--accent-hover); }
                .btn-danger { background: var(--danger); color: #fff; }
                .btn-danger:hover { background: var(--danger-hover); }
                .btn:disabled { opacity: 0.5; cursor: not-allowed; }
                .warning-box {
                  background: var(--danger-bg);
                  border: 1px solid var(--danger-border);
                  border-radius: 8px;
                  padding: 16px;
                  margin-bottom: 20px;
                }
                .warning-box p { font-size: 0.88rem; color: #e08080; line-height: 1.55; margin-bottom: 8px; }
                .warning-box p:last-child { margin-bottom: 0; }
                .warning-box strong { color: #f08080; }
                .warning-list { font-size: 0.88rem; color: #e08080; padding-left: 18px; line-height: 1.7; }
                .error-msg { font-size: 0.88rem; color: var(--danger); margin-top: 12px; min-height: 1.2em; }
                .success-icon { font-size: 2.5rem; margin-bottom: 16px; }
                .success-title { font-size: 1.2rem; font-weight: 700; color: var(--text); margin-bottom: 8px; }
                .success-body { font-size: 0.92rem; color: var(--muted); line-height: 1.6; }
                .step { display: none; }
                .step.active { display: block; }
                .footer { color: var(--muted); font-size: 0.82rem; margin-top: 24px; text-align: center; }
                .footer a { color: var(--accent); text-decoration: none; }
                .footer a:hover { text-decoration: underline; }
                @media (max-width: 540px) { .card { padding: 24px 18px; } }
              </style>
            </head>
            <body>
              <p class="logo">Tether<span>Bay</span></p>
              <p class="tagline">Device-to-device file sync through a temporary relay</p>

              <div class="card">
                <!-- Step 1: enter email -->
                <div id="step1" class="step active">
                  <h1>Delete Account</h1>
                  <p class="subtitle">Enter your account email address to request a one-time confirmation code. Requesting a code does not delete the account. Before confirming deletion, transfer ownership of shared folders or delete them, and resolve any Team ownership or billing requirements in the app.</p>
                  <label for="email">Email address</label>
                  <input type="email" id="email" name="email" placeholder="you@example.com" autocomplete="email">
                  <button class="btn btn-primary" id="btnSendCode" onclick="sendCode()">Send confirmation code</button>
                  <p class="error-msg" id="err1"></p>
                </div>

                <!-- Step 2: enter code + confirm -->
                <div id="step2" class="step">
                  <h1>Confirm Deletion</h1>
                  <p class="subtitle">Enter the 6-digit code we sent to <strong id="emailDisplay"></strong>.</p>

                  <div class="warning-box">
                    <p><strong>This action is permanent and cannot be reversed.</strong> Once the required checks pass, deletion removes:</p>
                    <ul class="warning-list">
                      <li>Your account and profile</li>
                      <li>All devices and active sessions</li>
                      <li>Folders owned only by your account</li>
                      <li>Temporary encrypted relay transfer payloads and server-side folder metadata/history</li>
                      <li>All pending invites</li>
                    </ul>
                    <p>Shared folders owned by another account remain available to their other members; your membership is removed. If you own a shared folder, transfer its ownership or delete it before deleting your account.</p>
                    <p><strong>Files already stored on your devices are not deleted.</strong></p>
                  </div>

                  <label for="code">Confirmation code</label>
                  <input type="text" id="code" name="code" placeholder="123456" maxlength="6" autocomplete="one-time-code" inputmode="numeric">
                  <button class="btn btn-danger" id="btnConfirm" onclick="confirmDelete()">Delete my account permanently</button>
                  <p class="error-msg" id="err2"></p>
                </div>

                <!-- Step 3: success -->
                <div id="step3" class="step">
                  <div style="text-align:center; padding: 8px 0 16px;">
                    <p class="success-icon">&#10003;</p>
                    <p class="success-title">Account Deleted</p>
                    <p class="success-body">Your account has been deleted and its active sessions revoked. Local files remain on your devices. Records needed for legal or accounting obligations may be retained as described in the Privacy Policy.</p>
                  </div>
                </div>
              </div>

              <p class="footer">
                <a href="/">vellator.example</a>
              </p>

              <script>
                var userEmail = '';

                function showStep(n) {
                  document.querySelectorAll('.step').forEach(function(el) { el.classList.remove('active'); });
                  document.getElementById('step' + n).classList.add('active');
                }

                function setError(id, msg) {
                  document.getElementById(id).textContent = msg || '';
                }

                function setLoading(btnId, loading) {
                  document.getElementById(btnId).disabled = loading;
                }

                async function sendCode() {
                  var email = document.getElementById('email').value.trim();
                  if (!email) { setError('err1', 'Please enter your email address.'); return; }
                  setError('err1', '');
                  setLoading('btnSendCode', true);
                  try {
                    var resp = await fetch('/account/delete/request-otp', {
                      method: 'POST',
                      headers: { 'Content-Type': 'application/json' },
                      body: JSON.stringify({ email: email })
                    });
                    // Always 202 — move on regardless (no user enumeration)
                    userEmail = email;
                    document.getElementById('emailDisplay').textContent = email;
                    showStep(2);
                  } catch (e) {
                    setError('err1', 'Network error. Please try again.');
                  } finally {
                    setLoading('btnSendCode', false);
                  }
                }

                async function confirmDelete() {
                  var code = document.getElementById('code').value.trim();
                  if (!code) { setError('err2', 'Please enter the confirmation code.'); return; }
                  setError('err2', '');
                  setLoading('btnConfirm', true);
                  try {
                    var resp = await fetch('/account/delete/confirm', {
                      method: 'POST',
                      headers: { 'Content-Type': 'application/json' },
                      body: JSON.stringify({ email: userEmail, code: code })
                    });
                    if (resp.status === 204) {
                      showStep(3);
                    } else if (resp.status === 400) {
                      var body = null;
                      try { body = await resp.json(); } catch (_) {}
                      var errCode = body && body.error ? body.error : 'invalid_code';
                      if (errCode === 'invalid_code') {
                        setError('err2', 'The confirmation code is incorrect or expired. Check it. If it has expired, reload this page to request a new code.');
                      } else if (errCode === 'rate_limited') {
                        setError('err2', 'Too many attempts. Please wait a moment and try again.');
                      } else {
                        setError('err2', 'Something went wrong (code: ' + errCode + '). Please try again.');
                      }
                    } else {
                      setError('err2', 'Account deletion was not confirmed (HTTP ' + resp.status + '). Check shared-folder ownership and billing requirements in the app, or contact support@vellator.example.');
                    }
                  } catch (e) {
                    setError('err2', 'Network error. Please try again.');
                  } finally {
                    setLoading('btnConfirm', false);
                  }
                }

                // Allow pressing Enter in the email field
                document.getElementById('email').addEventListener('keydown', function(e) {
                  if (e.key === 'Enter') sendCode();
                });
                // Allow pressing Enter in the code field
                document.getElementById('code').addEventListener('keydown', function(e) {
                  if (e.key === 'Enter') confirmDelete();
                });
              </script>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Renders the changelog markdown into a small subset of HTML. Supports
    /// h1/h2/h3 headings, ul/li lists (numbered items included), fenced code
    /// blocks, inline backtick code, **strong** / __strong__, http/https
    /// [text](url) links, and paragraphs. Every line passes through
    /// <see cref="HttpUtility.HtmlEncode(string)"/> before any tag is emitted,
    /// so the markdown cannot inject raw HTML.
    /// </summary>
    internal static string ParseMarkdownToHtml(string markdown)
    {
        // Inline replacements. Each runs on the already-HTML-encoded line.
        string InlineFormat(string text)
        {
            // Replacement strings contain only encoded content and literal
            // tags.
            var withStrong = Regex.Replace(text, @"\*\*(.+?)\*\*|__(.+?)__", m =>
            {
                // Exactly one of the two alternatives matches: group 1 for **text**, group 2 for
                // __text__. The lazy +? stops at the first closing marker, so "**a** and **b**"
                // yields two separate strong elements.
                var inner = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                return $"<strong>{inner}</strong>";
            });
            // Runs after the strong pass, on a string that may already contain <strong> tags, and
            // encodes the captured text again before wrapping it in <code>.
            var withCode = Regex.Replace(withStrong, "`(.+?)`", m =>
            {
                return $"<code>{HttpUtility.HtmlEncode(m.Groups[1].Value)}</code>";
            });
            // Links inside changelogs use http/https url refs only; anything
            // else stays as escaped literal text.
            var withLinks = Regex.Replace(
                withCode,
                @"\[(.+?)\]\((https?://[^\)]+)\)",
                m => $$"""<a href="{{HttpUtility.HtmlEncode(m.Groups[2].Value)}}">{{HttpUtility.HtmlEncode(m.Groups[1].Value)}}</a>""");
            return withLinks;
        }

        // Splitting on \n alone leaves a trailing \r on CRLF input, which TrimEnd removes, so both
        // line endings parse alike. inCodeBlock and inList are the only state. Every branch that
        // starts a different block closes an open list first.
        var lines = markdown.Split('\n');
        var sb = new StringBuilder();
        var inCodeBlock = false;
        var inList = false;

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();

            // Fences are tested first, so a fence toggles code mode even inside a list. Any text
            // after ``` on the fence line, such as a language tag, is dropped.
            if (line.StartsWith("```"))
            {
                if (inList) { sb.Append("</ul>"); inList = false; }
                if (inCodeBlock) { sb.Append("</code></pre>"); inCodeBlock = false; }
                else { sb.Append("<pre><code>"); inCodeBlock = true; }
                continue;
            }

            // Inside a fence, lines are encoded but not inline-formatted, and headings or list
            // markers stay literal text. AppendLine keeps the line breaks that <pre> displays.
            // Trailing spaces were already removed by TrimEnd.
            if (inCodeBlock)
            {
                sb.AppendLine(HttpUtility.HtmlEncode(line));
                continue;
            }

            // A blank line ends a list but never closes a code block, and emits nothing.
            // Paragraphs separated by blanks become separate <p> elements.
            if (string.IsNullOrWhiteSpace(line))
            {
                if (inList) { sb.Append("</ul>"); inList = false; }
                continue;
            }

            // Each prefix includes its space, so "## x" does not match "# " and the heading checks
            // work in any order. "#x" without a space becomes a paragraph.
            if (line.StartsWith("# "))
            {
                if (inList) { sb.Append("</ul>"); inList = false; }
                // The slice removes exactly the marker and its space. The remainder is encoded
                // first and then inline-formatted, so headings may carry bold, code and links.
                sb.Append($"<h1>{InlineFormat(HttpUtility.HtmlEncode(line[2..]))}</h1>");
                continue;
            }
            if (line.StartsWith("## "))
            {
                if (inList) { sb.Append("</ul>"); inList = false; }
                sb.Append($"<h2>{InlineFormat(HttpUtility.HtmlEncode(line[3..]))}</h2>");
                continue;
            }
            if (line.StartsWith("### "))
            {
                if (inList) { sb.Append("</ul>"); inList = false; }
                sb.Append($"<h3>{InlineFormat(HttpUtility.HtmlEncode(line[4..]))}</h3>");
                continue;
            }

            // A line beginning "**bold**" starts with "**", not "* ", so it becomes a paragraph
            // rather than a list item. Consecutive items share one <ul> until another block type
            // or a blank line closes it.
            if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                if (!inList) { sb.Append("<ul>"); inList = true; }
                sb.Append($"<li>{InlineFormat(HttpUtility.HtmlEncode(line[2..]))}</li>");
                continue;
            }

            // Numbered lists — "1. item", "2. item", …
            if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\d+\. "))
            {
                // Numbered items join the same <ul> as bullets, so "1. a" followed by "- b" forms
                // one unordered list and the numbers are dropped.
                if (!inList) { sb.Append("<ul>"); inList = true; }
                // Strips only the leading number, dot and space. Example: "12. Fixed sync" becomes
                // "Fixed sync".
                var content = System.Text.RegularExpressions.Regex.Replace(line, @"^\d+\. ", "");
                sb.Append($"<li>{InlineFormat(HttpUtility.HtmlEncode(content))}</li>");
                continue;
            }

            // Any other line closes an open list and becomes its own paragraph. Consecutive text
            // lines are not merged into one paragraph.
            if (inList) { sb.Append("</ul>"); inList = false; }
            sb.Append($"<p>{InlineFormat(HttpUtility.HtmlEncode(line))}</p>");
        }

        // An unterminated list or fence is closed here so the output stays balanced. Example: "-
        // a\n- b" with no trailing blank yields <ul><li>a</li><li>b</li></ul>.
        if (inList) sb.Append("</ul>");
        if (inCodeBlock) sb.Append("</code></pre>");

        return sb.ToString();
    }

    // Platforms the page always names, in display order. Both render loops
    // range over this one declaration, so the ungated list and the gated
    // list can never enumerate different sets.
    private static readonly (string Label, string platform)[] DownloadPlatforms =
    [
            ("Windows", PlatformIdWin),
            ("macOS (Apple Silicon)", PlatformIdMacOSArm64),
            ("macOS (Intel)", PlatformIdMacOSX64),
            ("Linux (x64)", PlatformIdLinuxX64),
            ("Linux (arm64)", PlatformIdLinuxArm64),
            ("Android", PlatformIdAndroid),
    ];

    // Keyed by the same canonical platform ids DownloadPlatforms carries. The
    // OS names are the schema.org vocabulary values (Windows/macOS/Linux/
    // Android) rather than the /install/* slugs.
    private static readonly Dictionary<string, string> StructuredDataOperatingSystems = new(StringComparer.Ordinal)
    {
        [PlatformIdWin] = "Windows",
        [PlatformIdMacOSArm64] = "macOS",
        [PlatformIdMacOSX64] = "macOS",
        [PlatformIdLinuxX64] = "Linux",
        [PlatformIdLinuxArm64] = "Linux",
        [PlatformIdAndroid] = "Android",
    };

    // Copy lookups for one page's catalogue entry.
    internal readonly struct InstructionText
    {
        /// <summary>
        /// The struct holds nothing beyond these two references. Building it twice for one page, as
        /// GetInstallPage does, resolves the same copy both times.
        /// </summary>
        private readonly SiteLocaleCatalog _catalog;
        private readonly SiteCorePage _chrome;

        public InstructionText(SiteLocaleCatalog catalog, SiteCorePage chrome)
        {
            _catalog = catalog;
            _chrome = chrome;
        }

        /// <summary>
        /// Indexer for keys without parameters. It passes an empty array, so catalog.Text receives
        /// the same call shape as Get.
        /// </summary>
        public string this[string key] => _catalog.Text(_chrome, key, Array.Empty<(string, string)>());

        /// <summary>
        /// Use this overload when the copy takes parameters, such as the arch on the .deb button or
        /// the release link in the verification note.
        /// </summary>
        public string Get(string key, params (string Name, string Value)[] values)
        {
            return _catalog.Text(_chrome, key, values);
        }

        /// <summary>
        /// Locale of the bound page entry, resolved through the catalogue on every access.
        /// </summary>
        public SiteLocale Locale => _catalog.Locale(_chrome.LocaleCode);
    }
}
