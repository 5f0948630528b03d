// Stands in for FastRsyncNet (no registry here serves it): progress of reading a signature or applying a delta.
namespace FastRsync.Diagnostics;

/// <param name="Total">The stream's length, or 0 where the stream can't tell it.</param>
public sealed record ProgressReport(string Operation, long CurrentPosition, long Total);
