/*
 * Lazily lists the files under a directory, using an explicit stack instead of recursion and
 * yielding each directory's files before its subfolders are queued. Directories that cannot be
 * listed, and folders whose attributes cannot be read, are skipped silently without ending the
 * walk, and cancellation is checked once per directory.
 */
namespace VellaTor.Agent;

/// <summary>
/// Walks the files of a renamed folder (depth first, without following links out of it and
/// skipping the agent's .vellator areas) and yields those the caller includes.
/// </summary>
internal static class RenameCandidateTraversal
{
    internal static IEnumerable<string> Files(string directory, Func<string, bool> include, CancellationToken cancellationToken)
    {
        var pending = new Stack<string>();
        // Popping from a stack makes the walk depth first: the folder pushed last is visited next.
        pending.Push(directory);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = pending.Pop();
            List<string> files;
            List<string> folders;
            try
            {
                // The listings are materialized inside the try, because C# allows no yield return
                // inside a try that has a catch; access errors therefore surface here.
                files = Directory.EnumerateFiles(current).ToList();
                folders = Directory.EnumerateDirectories(current).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var file in files.Where(include))
                yield return file;
            foreach (var folder in folders)
            {
                // Only a folder named exactly .vellator, in any case, is skipped, at every depth
                // but the starting directory.
                if (string.Equals(Path.GetFileName(folder), ".vellator", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    // Reparse points such as symbolic links and junctions are never descended.
                    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                        continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                pending.Push(folder);
            }
        }
    }
}
