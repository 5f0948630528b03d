using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// One line of the activity log as a card: time, level badge and message. Level is the upper-case
/// level name ("ERROR", "WARN", "INFO", ...); the badge colours follow it.
/// </summary>
public sealed class LogEntryViewModel : ObservableObject
{
    private DateTime _timestamp;
    private string _level;
    private string _message;
    private string? _rawText;

    public LogEntryViewModel(DateTime timestamp, string level, string message, string? rawText = null)
    {
        _timestamp = timestamp;
        _level = level ?? string.Empty;
        _message = message ?? string.Empty;
        _rawText = rawText;
    }

    /// <summary>The line as logged (for the raw log view and the log file); the card's text when none was kept.</summary>
    public string RawText => _rawText ?? _message;

    public DateTime Timestamp
    {
        get => _timestamp;
        private set => SetProperty(ref _timestamp, value);
    }

    public string Level
    {
        get => _level;
        private set
        {
            if (SetProperty(ref _level, value))
            {
                OnPropertyChanged(nameof(LevelText));
                OnPropertyChanged(nameof(LevelBackground));
                OnPropertyChanged(nameof(LevelForeground));
            }
        }
    }

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    /// <summary>Badge caption; WARNING is shortened to WARN so every badge stays narrow.</summary>
    public string LevelText => _level.ToUpperInvariant() switch
    {
        "WARNING" => "WARN",
        var other => other,
    };

    public IBrush LevelBackground => LevelText switch
    {
        "ERROR" => new SolidColorBrush(Color.FromArgb(0x33, 0xE5, 0x48, 0x4D)),
        "WARN" => new SolidColorBrush(Color.FromArgb(0x33, 0xF5, 0xA5, 0x24)),
        _ => new SolidColorBrush(Color.FromArgb(0x22, 0x88, 0x88, 0x99)),
    };

    public IBrush LevelForeground => LevelText switch
    {
        "ERROR" => new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)),
        "WARN" => new SolidColorBrush(Color.FromRgb(0xF5, 0xA5, 0x24)),
        _ => new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0xAA)),
    };

    /// <summary>True when both cards would show the same time, level and text.</summary>
    public bool HasSameDisplayAs(LogEntryViewModel other) =>
        other is not null
        && _timestamp == other._timestamp
        && string.Equals(_level, other._level, StringComparison.Ordinal)
        && string.Equals(_message, other._message, StringComparison.Ordinal);

    /// <summary>Reuses this card for another entry, raising change notices only for what differs.</summary>
    public void UpdateDisplayFrom(LogEntryViewModel other)
    {
        ArgumentNullException.ThrowIfNull(other);
        Timestamp = other._timestamp;
        Level = other._level;
        Message = other._message;
        _rawText = other._rawText;
    }

    /// <summary>A separate card with the same content, so the source list and the display never share
    /// an instance.</summary>
    public LogEntryViewModel CreateDisplayCopy() => new(_timestamp, _level, _message, _rawText);
}
