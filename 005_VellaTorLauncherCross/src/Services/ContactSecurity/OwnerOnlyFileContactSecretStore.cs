using System.IO;
using System.Text;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// Contact secrets kept as one file per name in a directory only the current user can open
/// (0700 directory, 0600 files on Unix). Each write goes to a staging file that is moved over the
/// target, so a reader sees either the old or the new value, never a partial one.
/// </summary>
internal sealed class OwnerOnlyFileContactSecretStore : IContactSecretStore
{
    private const UnixFileMode DirectoryMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private const UnixFileMode FileMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private readonly string _directory;
    private readonly object _gate = new();

    public OwnerOnlyFileContactSecretStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
    }

    /// <summary>
    /// A missing slot reads as Missing; a slot that cannot be read, a link in place of the file,
    /// or bytes that are not UTF-8 read as Unavailable.
    /// </summary>
    public ContactSecretReadResult Read(string name)
    {
        if (!TryPathFor(name, out var path)) return ContactSecretReadResult.Unavailable();
        lock (_gate)
        {
            try
            {
                if (!Directory.Exists(_directory) || !File.Exists(path))
                    return ContactSecretReadResult.Missing();
                if (IsLink(_directory) || IsLink(path))
                    return ContactSecretReadResult.Unavailable();
                var value = StrictUtf8.GetString(File.ReadAllBytes(path));
                return value.Length == 0
                    ? ContactSecretReadResult.Missing()
                    : ContactSecretReadResult.Found(value);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or DecoderFallbackException)
            {
                return ContactSecretReadResult.Unavailable();
            }
        }
    }

    public bool Write(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!TryPathFor(name, out var path)) return false;
        // An empty value would read back as Missing, so it clears the slot instead.
        if (value.Length == 0) return Clear(name);
        lock (_gate)
        {
            string? staged = null;
            try
            {
                if (!TryPrepareDirectory(_directory) || IsLink(path)) return false;
                staged = path + ".tmp-" + Guid.NewGuid().ToString("N");
                var options = new FileStreamOptions
                {
                    Mode = System.IO.FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                };
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = FileMode;
                using (var stream = new FileStream(staged, options))
                {
                    stream.Write(StrictUtf8.GetBytes(value));
                    stream.Flush(flushToDisk: true);
                }

                File.Move(staged, path, overwrite: true);
                staged = null;
                return true;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or EncoderFallbackException)
            {
                return false;
            }
            finally
            {
                if (staged is not null)
                {
                    try { File.Delete(staged); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
                }
            }
        }
    }

    /// <summary>True when no file remains for the name, including when there was none.</summary>
    public bool Clear(string name)
    {
        if (!TryPathFor(name, out var path)) return false;
        lock (_gate)
        {
            try
            {
                if (File.Exists(path) || IsLink(path)) File.Delete(path);
                return !File.Exists(path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Creates the directory (and its parents) when absent and restricts it to the owner. A blank
    /// or relative path, a directory that is a link, or any IO or access error returns false.
    /// </summary>
    internal static bool TryPrepareDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;
        try
        {
            if (!Directory.Exists(path))
            {
                if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
                else Directory.CreateDirectory(path, DirectoryMode);
            }

            if (IsLink(path)) return false;
            if (!OperatingSystem.IsWindows() &&
                (File.GetUnixFileMode(path) & ~DirectoryMode) != 0)
            {
                File.SetUnixFileMode(path, DirectoryMode);
            }

            return Directory.Exists(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Names become file names, so only letters, digits, '-', '_' and '.' are accepted, and
    /// names made only of dots are refused.
    /// </summary>
    private bool TryPathFor(string name, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200 ||
            name.Trim('.').Length == 0 ||
            !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
            return false;
        path = Path.Combine(_directory, name + ".secret");
        return true;
    }

    private static bool IsLink(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }
}
