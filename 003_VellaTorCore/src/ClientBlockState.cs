namespace VellaTor.Core;

/// <summary>
/// Process-wide latch for "this build is too old for the relay" (HTTP 426 client_too_old). Once
/// set it stays set for the life of the process; the UI shows the update wall from it.
/// </summary>
public sealed class ClientBlockState
{
    private readonly object _gate = new();

    public static ClientBlockState Instance { get; } = new();

    public bool IsBlocked { get; private set; }

    /// <summary>The minimum client version the relay named, if any.</summary>
    public string? MinVersion { get; private set; }

    /// <summary>Where the relay says the update can be downloaded, if it said.</summary>
    public string? DownloadUrl { get; private set; }

    /// <summary>The relay's message for the user, if any.</summary>
    public string? Message { get; private set; }

    /// <summary>Raised (on the caller's thread) when the block is first set or its details change.</summary>
    public event EventHandler? BlockedChanged;

    /// <summary>
    /// Latches the block. Blank details keep what an earlier report said. Returns true when this
    /// call changed the state.
    /// </summary>
    public bool MarkBlocked(string? minVersion, string? downloadUrl, string? message)
    {
        lock (_gate)
        {
            var newMin = string.IsNullOrWhiteSpace(minVersion) ? MinVersion : minVersion.Trim();
            var newUrl = string.IsNullOrWhiteSpace(downloadUrl) ? DownloadUrl : downloadUrl.Trim();
            var newMessage = string.IsNullOrWhiteSpace(message) ? Message : message.Trim();
            if (IsBlocked && newMin == MinVersion && newUrl == DownloadUrl && newMessage == Message)
                return false;
            IsBlocked = true;
            MinVersion = newMin;
            DownloadUrl = newUrl;
            Message = newMessage;
        }
        BlockedChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
