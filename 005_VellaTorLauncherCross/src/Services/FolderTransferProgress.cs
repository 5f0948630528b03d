using System;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Direction-carrying, byte-exact progress for the folder-transfer panel.
/// Kept separate from <see cref="TransferSnapshot"/>, which carries no direction.
/// When no planned total is available <see cref="IsActive"/> stays false.
/// </summary>
public readonly record struct FolderTransferProgress(
    long BytesDone,
    long BytesPlanned,
    int FilesDone,
    int FilesPlanned,
    FolderTransferDirection Direction = FolderTransferDirection.Unknown,
    bool IsStalled = false)
{
    /// <summary>
    /// No plan on either axis, so IsActive is false and Percent is 0.
    /// </summary>
    public static FolderTransferProgress Zero { get; } = new(0, 0, 0, 0);

    /// <summary>
    /// True once a planned total is known on either axis.
    /// </summary>
    public bool IsActive => BytesPlanned > 0 || FilesPlanned > 0;

    /// <summary>
    /// The bytes bar: <c>done / max(planned, done) × 100</c> when any bytes are
    /// known, otherwise the same ratio over files, clamped to [0, 100].
    /// </summary>
    public double Percent
    {
        get
        {
            // Taking the larger of plan and done keeps the bar at 100 when the work outruns the
            // plan. For example, 150 done of 100 planned gives 150/150 = 100.
            var bytesDen = Math.Max(BytesPlanned, BytesDone);
            // The byte ratio wins whenever bytes are known, even if files are planned too.
            if (bytesDen > 0)
                return Math.Clamp(BytesDone * 100.0 / bytesDen, 0, 100);

            // No byte plan: fall back to files — exact ratio, no rounding.
            var filesDen = Math.Max(FilesPlanned, FilesDone);
            // Returns 0 with no plan on either axis, so nothing is divided by zero. For example, 3
            // of 4 files gives 75.
            return filesDen > 0
                ? Math.Clamp(FilesDone * 100.0 / filesDen, 0, 100)
                : 0;
        }
    }
}
