using System.Data.Common;
using VellaTor.Core.Data;

internal partial class Program
{
    /// <summary>
    /// Readiness probe: writes, flushes and deletes a small uniquely named file under
    /// <paramref name="root"/> (created when missing). False with the reason when the folder cannot
    /// be written, for example a read-only or full disk.
    /// </summary>
    internal static bool TryProbeWritable(string root, out string? error)
    {
        var probePath = Path.Combine(root, ".ready-probe-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(root);
            using (var stream = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough))
            {
                stream.WriteByte(1);
                stream.Flush(flushToDisk: true);
            }
            File.Delete(probePath);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            error = $"Storage root '{root}' is not writable: {ex.Message}";
            try { if (File.Exists(probePath)) File.Delete(probePath); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <summary>
    /// Readiness probe: opens the metadata database (the SQLite file, or PostgreSQL when it is
    /// configured) and runs <c>SELECT 1</c>. False with the reason when that fails.
    /// </summary>
    internal static bool TryProbeSqlite(string dbPath, out string? error)
    {
        try
        {
            using var connection = ServerDb.Create(dbPath);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1;";
            command.CommandTimeout = 5;
            command.ExecuteScalar();
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException or ArgumentException or IOException or TimeoutException)
        {
            error = "Metadata database is not reachable: " + ex.Message;
            return false;
        }
    }
}
