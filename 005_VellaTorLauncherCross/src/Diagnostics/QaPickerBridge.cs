/*
 * Lets an automated QA drive answer native folder and file pickers by queuing selections ahead of
 * time. TryParseRequest checks a JSON request body and yields a picker kind plus one or more
 * paths. Callers then queue those paths, either as single (kind, path) entries or as whole file
 * collections. When a picker opens, it dequeues the matching entry instead of showing an OS
 * dialog. Every enqueue and dequeue does nothing while Active is false, so outside isolated QA
 * storage with a control port nothing is queued or injected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Diagnostics
{
    /// <summary>
    /// Lets a headless automated drive satisfy native pickers that it cannot otherwise reach
    /// by simulated input. While the QA control port is active, a caller may queue a path per
    /// picker kind (or a collection of file paths); the next picker open for that kind consumes
    /// it and returns that selection instead of opening a real OS dialog.
    ///
    /// It is false by default and can only become true alongside
    /// <see cref="LauncherRuntimeOptions.QaControlPort"/> with isolated QA storage.
    /// </summary>
    internal static class QaPickerBridge
    {
        internal enum PickKind { Folder, File }

        /// <summary>
        /// A single queue shared by both kinds, so TryDequeue has to rotate past entries of the
        /// other kind.
        /// </summary>
        private static readonly ConcurrentQueue<(PickKind Kind, string Path)> Queue = new();

        /// <summary>
        /// Read only by TryDequeueFiles, never by TryDequeue, so a queued collection cannot satisfy
        /// a folder pick.
        /// </summary>
        private static readonly ConcurrentQueue<IReadOnlyList<string>> FileCollections = new();

        /// <summary>
        /// Evaluated on every access, so enqueue and dequeue follow the current runtime options.
        /// </summary>
        public static bool Active =>
            LauncherRuntimeOptions.QaControlPort.HasValue &&
            LauncherRuntimeOptions.HasIsolatedQaStorage;

        internal static bool TryParseRequest(string body, out PickKind kind, out IReadOnlyList<string> paths, out string? error)
        {
            kind = PickKind.File;
            paths = Array.Empty<string>();
            // Preset so every early false return reports the same message; it becomes null only on
            // success.
            error = "A file path or an ordered array of 1 to 100 file paths is required.";
            // The limit is 1,048,576 characters, checked before any parsing work.
            if (body.Length > 1024 * 1024)
                return false;

            try
            {
                // MaxDepth 4 caps nesting. Malformed or too-deep JSON throws JsonException, which
                // the catch below turns into false.
                using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return false;

                // Reject duplicate or unknown properties.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in root.EnumerateObject())
                {
                    // Name matching is ordinal and case-sensitive, so a property spelled "Path" is
                    // rejected as unknown.
                    if (!seen.Add(property.Name) || property.Name is not ("kind" or "path" or "paths"))
                        return false;
                }

                if (root.TryGetProperty("kind", out var kindElement))
                {
                    if (kindElement.ValueKind != JsonValueKind.String)
                        return false;

                    // Trimmed and lowercased, so " Folder " is accepted. When kind is absent, it
                    // stays File.
                    switch (kindElement.GetString()?.Trim().ToLowerInvariant())
                    {
                        case "file":
                            break;
                        case "folder":
                            kind = PickKind.Folder;
                            break;
                        default:
                            return false;
                    }
                }

                var hasPath = root.TryGetProperty("path", out var pathElement);
                var hasPaths = root.TryGetProperty("paths", out var pathsElement);
                // Exactly one of path or paths must be present; having both or neither fails.
                if (hasPath == hasPaths)
                    return false;

                string[] values;
                if (hasPath)
                {
                    if (pathElement.ValueKind != JsonValueKind.String)
                        return false;

                    values = new[] { pathElement.GetString()! };
                }
                else
                {
                    // A paths array is valid only for file picks, so
                    // {"kind":"folder","paths":["x"]} is rejected.
                    if (kind != PickKind.File || pathsElement.ValueKind != JsonValueKind.Array)
                        return false;

                    var length = pathsElement.GetArrayLength();
                    if (length < 1 || length > 100)
                        return false;

                    var list = new List<string>(length);
                    foreach (var element in pathsElement.EnumerateArray())
                    {
                        if (element.ValueKind != JsonValueKind.String)
                            return false;

                        list.Add(element.GetString()!);
                    }

                    values = list.ToArray();
                }

                // Every path must be non-blank, at most 32768 characters and free of NUL
                // characters, or the whole request fails.
                if (values.Any(path => string.IsNullOrWhiteSpace(path) || path.Length > 32768 || path.Contains('\0')))
                    return false;

                paths = Array.AsReadOnly(values);
                error = null;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        public static void EnqueueFiles(IReadOnlyList<string> paths)
        {
            // Empty lists are ignored, and the list is copied so later changes to the caller's
            // list do not affect the queued collection.
            if (Active && paths.Count > 0)
                FileCollections.Enqueue(Array.AsReadOnly(paths.ToArray()));
        }

        public static bool TryDequeueFiles(out IReadOnlyList<string> paths)
        {
            paths = Array.Empty<string>();
            if (!Active)
                return false;

            // Queued collections take priority over single File entries.
            if (FileCollections.TryDequeue(out var collection))
            {
                paths = collection;
                return true;
            }

            if (TryDequeue(PickKind.File, out var single))
            {
                // A single queued file path is wrapped as a one-element collection.
                paths = new[] { single };
                return true;
            }

            return false;
        }

        public static void Enqueue(PickKind kind, string path)
        {
            if (!Active || string.IsNullOrWhiteSpace(path))
                return;

            Queue.Enqueue((kind, path));
            QaLogMirror.Write($"QA picker queued [{kind}] -> {path}");
        }

        public static bool TryDequeue(PickKind kind, out string path)
        {
            path = string.Empty;
            if (!Active)
                return false;

            // Bounded by the initial count so requeued non-matching items are not revisited.
            var count = Queue.Count;
            var found = false;
            for (var i = 0; i < count; i++)
            {
                // Stops early if another thread emptied the queue during the pass.
                if (!Queue.TryDequeue(out var item))
                    break;

                // Only the first match is taken; later matches are requeued. For example, with
                // [File a, Folder b, File c] and kind Folder, a is requeued, b is returned and c
                // is requeued, leaving [a, c] in the same order.
                if (!found && item.Kind == kind)
                {
                    path = item.Path;
                    QaLogMirror.Write($"QA picker inject [{kind}] -> {path}");
                    found = true;
                    continue;
                }

                Queue.Enqueue(item);
            }

            return found;
        }
    }
}
