/*
 * Serves public installer downloads: two install scripts rendered in memory, and files read from a
 * downloads directory. Map registers GET and HEAD routes. The scripts go through ServeText.
 * /downloads/{file} goes through ServeDownload, which checks the name against an allowlist, keeps
 * the path inside the directory and falls back to the other brand prefix via
 * ResolveAlternateBrandFileName. It then either redirects to a mirror or streams the file. HEAD
 * requests get the headers and length without a body.
 */
namespace VellaTor.Server;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class PublicDownloadEndpoints
{
    /// <summary>
    /// Shared by all three routes, so each answers HEAD as well as GET.
    /// </summary>
    private static readonly string[] GetAndHeadMethods = [
        HttpMethods.Get,
        HttpMethods.Head,
    ];

    /// <summary>
    /// Exact names accepted whatever their extension, compared ignoring case. The ".sh", ".ps1" and
    /// ".sha256" files are reachable only through this list, since those extensions are not in
    /// AllowedExtensions.
    /// </summary>
    private static readonly HashSet<string> AllowedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "install.sh",
        "install.ps1",
        "vellator-agent-linux-x64.tar.gz",
        "vellator-agent-linux-x64.tar.gz.sha256",
        "vellator-agent-linux-arm64.tar.gz",
        "vellator-agent-linux-arm64.tar.gz.sha256",
        "vellator-agent-win-x64.zip",
        "vellator-agent-win-x64.zip.sha256",
        "vellator-agent-win-arm64.zip",
        "vellator-agent-win-arm64.zip.sha256",
    };

    /// Extensions allowed beyond the exact-name set.
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe",
        ".dmg",
        ".AppImage",
        ".zip",
        ".msi",
        ".apk",
        ".gz",
        ".deb",
    };

    /// <summary>
    /// storageRoot is captured by the download lambda and is used only when the environment
    /// override is blank.
    /// </summary>
    internal static void Map(WebApplication app, string storageRoot)
    {
        app.MapMethods(
            "/get.sh",
            GetAndHeadMethods,
            (HttpContext context) =>
                ServeText(
                    context,
                    InstallScripts.RenderDesktopSh(ServerHelpers.IsFallbackIngressRequest(context)),
                    "text/x-shellscript; charset=utf-8"
                )
        );

        app.MapMethods(
            "/get.ps1",
            GetAndHeadMethods,
            (HttpContext context) =>
                ServeText(
                    context,
                    InstallScripts.RenderDesktopPs1(ServerHelpers.IsFallbackIngressRequest(context)),
                    "text/plain; charset=utf-8"
                )
        );

        app.MapMethods(
            "/downloads/{file}",
            GetAndHeadMethods,
            (string file, HttpContext ctx) => ServeDownload(file, ctx, storageRoot)
        );
    }

    /// <summary>
    /// For HEAD, sets the type and the UTF-8 byte length without sending a body, so the length
    /// matches what GET would send; for example, "é" counts as 2 bytes, not 1 character.
    /// </summary>
    private static IResult ServeText(HttpContext context, string content, string contentType)
    {
        if (HttpMethods.IsHead(context.Request.Method))
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength = System.Text.Encoding.UTF8.GetByteCount(content);
            return Results.Empty;
        }
        return Results.Text(content, contentType);
    }

    private static IResult ServeDownload(string file, HttpContext ctx, string storageRoot)
    {
        // The environment variable wins when it is non-blank after trimming; otherwise the
        // directory is <storageRoot>/downloads.
        var dir = Environment.GetEnvironmentVariable("VELLATOR_DOWNLOADS_DIR")?.Trim();
        if (string.IsNullOrWhiteSpace(dir))
        {
            dir = Path.Combine(storageRoot, "downloads");
        }

        // The name must equal its own file-name part, which rejects anything with a directory
        // part: "../x.exe" reduces to "x.exe", differs from the input and gets 404. An empty name,
        // or one neither listed nor carrying an allowed extension, also gets 404.
        var safeName = Path.GetFileName(file);
        var validName = AllowedNames.Contains(safeName)
            || AllowedExtensions.Contains(Path.GetExtension(safeName));
        if (string.IsNullOrEmpty(safeName) || safeName != file || !validName)
        {
            return Results.NotFound("File not found.");
        }

        var fullPath = Path.GetFullPath(Path.Combine(dir, safeName));
        // A separator is appended so the prefix test matches only entries inside the directory;
        // without it, "/srv/downloads" would also accept "/srv/downloadsX/...".
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            return Results.NotFound("File not found.");
        }

        string? resolved = null;
        if (File.Exists(fullPath))
        {
            resolved = fullPath;
        }
        else
        {
            // Tried only when the exact file is missing, and the alternate path must pass the same
            // containment check.
            var alt = ResolveAlternateBrandFileName(safeName);
            if (alt is not null)
            {
                var altFull = Path.GetFullPath(Path.Combine(dir, alt));
                if (altFull.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(altFull))
                {
                    resolved = altFull;
                }
            }
        }

        if (resolved is null)
        {
            return Results.NotFound("File not found.");
        }

        // The mirror redirect is reached only once a local copy exists, and it carries the
        // requested name, not the alternate one. preserveMethod makes the client repeat the same
        // method, so HEAD stays HEAD.
        if (ServerHelpers.ShouldRedirectDownloadToMirror(ctx))
        {
            return Results.Redirect(ServerHelpers.ResolveDownloadMirrorUrl(safeName), permanent: false, preserveMethod: true);
        }

        // HEAD sends the same headers as GET, taking Content-Length from the resolved file on
        // disk.
        if (HttpMethods.IsHead(ctx.Request.Method))
        {
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.Headers.ContentDisposition =
                $"attachment; filename=\"{safeName}\"";
            ctx.Response.Headers.AcceptRanges = "bytes";
            ctx.Response.ContentLength = new FileInfo(resolved).Length;
            return Results.Empty;
        }

        // Range processing lets clients resume partial downloads; the attachment name is the
        // requested name even when the alternate-brand file is served.
        var stream = File.OpenRead(resolved);
        ctx.Response.Headers.ContentDisposition =
            $"attachment; filename=\"{safeName}\"";
        return Results.File(
            stream,
            contentType: "application/octet-stream",
            fileDownloadName: safeName,
            enableRangeProcessing: true
        );
    }

    /// <summary>
    /// Swaps the brand prefix both ways. The prefix match ignores case, but the result uses fixed
    /// casing. For example, "pelverel-Setup.exe" becomes "VellaTor-Setup.exe". Returns null when
    /// neither prefix is present.
    /// </summary>
    private static string? ResolveAlternateBrandFileName(string safeName)
    {
        if (safeName.StartsWith("Pelverel-", StringComparison.OrdinalIgnoreCase))
        {
            return "VellaTor-" + safeName["Pelverel-".Length..];
        }

        if (safeName.StartsWith("VellaTor-", StringComparison.OrdinalIgnoreCase))
        {
            return "Pelverel-" + safeName["VellaTor-".Length..];
        }

        // Underscore forms are checked only after the hyphen forms, and each maps to an
        // all-lowercase prefix.
        if (safeName.StartsWith("pelverel_", StringComparison.OrdinalIgnoreCase))
        {
            return "vellator_" + safeName["pelverel_".Length..];
        }

        if (safeName.StartsWith("vellator_", StringComparison.OrdinalIgnoreCase))
        {
            return "pelverel_" + safeName["vellator_".Length..];
        }

        return null;
    }
}
