namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One render-model snapshot of a running transfer, in the shape the main window
/// gets: three already-formatted display strings and the progress-bar value.
/// </summary>
/// <remarks>
/// The snapshot carries no direction; the raw byte counts and rate travel
/// alongside the display strings.
/// </remarks>
public readonly record struct TransferSnapshot(
    string SpeedText,
    string ProgressText,
    string TotalText,
    double ProgressPercent)
{
    /// <summary>
    /// All display strings empty, so IsActive is false. Byte counts and rate default to zero.
    /// </summary>
    public static TransferSnapshot Zero { get; } = new("", "", "", 0);

    /// <summary>
    /// Raw figures kept beside the formatted strings. Init-only, so they are set with a
    /// with-expression or object initializer and not through the constructor.
    /// </summary>
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public double BytesPerSecond { get; init; }

    /// <summary>
    /// Whether there is anything worth showing: false while <see cref="SpeedText"/>
    /// is empty.
    /// </summary>
    public bool IsActive => !string.IsNullOrEmpty(SpeedText);
}
