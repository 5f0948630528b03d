/*
 * Serves the server's remote browse requests and marks the service folder hidden. A virtual path
 * is resolved against the configured roots and listed one level deep. The result is posted back
 * under the request id with an ok flag and error text. The hidden-folder helper stands apart from
 * the browse flow and swallows its own failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;

internal partial class Program
{
    // ----------------------------------------------------------------- browse

    // Serves a server-requested directory listing (device picker flow). An empty path
    // returns the configured roots; any other path is resolved under them and returns up
    // to 500 non-hidden entries, folders first, A-Z. Never traverses symlinks/junctions.
    internal static List<AgentBrowseEntry>? BuildDeviceBrowseListing(IReadOnlyList<string> roots, string virtualPath, out string? error)
    {
        error = null;
        if (virtualPath.Length == 0)
        {
            // At the top level, each root's virtual path is its index in roots, so "0" names the
            // first root. A root such as "/data/" whose file name is empty is shown by its full
            // path.
            return roots.Select((root, index) =>
            {
                var name = Path.GetFileName(root);
                return new AgentBrowseEntry(
                    string.IsNullOrEmpty(name) ? root : name,
                    index.ToString(),
                    IsDirectory: true,
                    SizeBytes: 0,
                    ModifiedAtUtc: null);
            }).ToList();
        }

        // On failure, the error set by ResolveUnderRoots is passed through with a null result; a
        // resolved path that no longer exists gets its own message.
        var absolute = ResolveUnderRoots(roots, virtualPath, out error);
        if (absolute is null) return null;
        var info = new DirectoryInfo(absolute);
        if (!info.Exists) { error = "Directory not found."; return null; }

        var entries = new List<AgentBrowseEntry>();
        // Hidden here means only a leading dot; the Hidden file attribute is not consulted.
        foreach (var dir in info.EnumerateDirectories()
            .Where(d => !d.Name.StartsWith('.') && (d.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Directories fill the 500-entry cap first, so a folder with 600 subfolders returns
            // 500 folders and no files.
            if (entries.Count >= 500) break;
            entries.Add(new AgentBrowseEntry(dir.Name, $"{virtualPath}/{dir.Name}", IsDirectory: true, SizeBytes: 0, ModifiedAtUtc: null));
        }
        foreach (var file in info.EnumerateFiles()
            .Where(f => !f.Name.StartsWith('.') && (f.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (entries.Count >= 500) break;
            // A child's virtual path is the parent virtual path plus a forward slash and the name,
            // for example "0/docs/a.txt", in the same form this method accepts.
            entries.Add(new AgentBrowseEntry(file.Name, $"{virtualPath}/{file.Name}", IsDirectory: false, SizeBytes: file.Length, ModifiedAtUtc: file.LastWriteTimeUtc.ToString("O")));
        }
        return entries;
    }

    internal static async Task PostBrowseResultAsync(
        HttpClient http, string serverUrl, string deviceId, string accessToken, string requestId,
        bool ok, string? error, List<AgentBrowseEntry>? entries, CancellationToken cancellationToken)
    {
        // The body is an anonymous object with ok, error and entries; a non-success reply is only
        // logged and never thrown.
        var outcome = await VellaTor.Agent.RemoteAccess.BrowseResultPoster.PostAsync(
            http, serverUrl, deviceId, accessToken, requestId, new { ok, error, entries },
            cancellationToken).ConfigureAwait(false);
        if (!outcome.IsSuccessStatusCode)
        {
            Console.WriteLine($"[browse] Result post for {requestId} returned HTTP {(int)outcome.StatusCode}.");
        }
    }

    // Marks the service root hidden. Best-effort: a failure here must never
    // stop a sync cycle.
    internal static void MarkServiceRootHidden(string serviceRoot)
    {
        try
        {
            var attributes = File.GetAttributes(serviceRoot);
            // Other attributes are kept by OR-ing in Hidden, and nothing is written when the
            // folder is already hidden.
            if ((attributes & FileAttributes.Hidden) == 0)
            {
                File.SetAttributes(serviceRoot, attributes | FileAttributes.Hidden);
            }
        }
        catch
        {
            // Best-effort only.
        }
    }
}
