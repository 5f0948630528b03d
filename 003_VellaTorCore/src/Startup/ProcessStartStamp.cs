using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace VellaTor.Core.Startup;

// Identity stamp for a process, for the PID-reuse defence-in-depth fields.
public static class ProcessStartStamp
{
    // USER_HZ. 100 Hz in every practical Linux configuration; sysconf(_SC_CLK_TCK)
    // is deliberately not P/Invoked.
    private const long ClockTicksPerSecond = 100;

    public static long UtcTicks(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        // Both reads are needed on Linux: start ticks are relative to boot, so without btime they
        // cannot be placed in UTC.
        if (OperatingSystem.IsLinux()
            && TryReadBootTimeSeconds() is { } bootSeconds)
        {
            return LinuxUtcTicks(bootSeconds, ReadLinuxStartClockTicks(process.Id));
        }
        // Outside Linux, or without a boot epoch, the reported start time is converted to UTC so
        // stamps compare across time zones.
        return process.StartTime.ToUniversalTime().Ticks;
    }

    // /proc/[pid]/stat field 3 (process state, a single character), the first item
    // after the last ')'. Null if the extract is malformed.
    internal static char? ParseState(string procPidStat)
    {
        // The last ')' is used because the process name in field 2 may itself contain ')'.
        int close = procPidStat.LastIndexOf(')');
        if (close < 0)
        {
            return null;
        }
        string[] tail = procPidStat[(close + 1)..]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A state must be exactly one character; an empty tail or a longer first item gives null.
        return tail.Length > 0 && tail[0].Length == 1 ? tail[0][0] : null;
    }

    // UTC ticks for a Linux process from its boot epoch and /proc/[pid]/stat field 22
    // (start time in USER_HZ ticks since boot). Against btime = 1.7e9 this is ~1.7e18
    // with headroom against Int64.MaxValue = 9.2e18.
    internal static long LinuxUtcTicks(long bootSeconds, long startClockTicks)
    {
        // 1 USER_HZ tick = 10^7 ns = 10^5 100-ns ticks (.NET DateTime units).
        return DateTime.UnixEpoch.Ticks
            + bootSeconds * TimeSpan.TicksPerSecond
            + startClockTicks * (TimeSpan.TicksPerSecond / ClockTicksPerSecond);
    }

    // The "btime" line of /proc/stat: system boot time, whole Unix seconds.
    internal static long? ParseBootTimeSeconds(string procStat)
    {
        foreach (string line in procStat.Split('\n'))
        {
            // The trailing space keeps a longer key that merely starts with "btime" from matching;
            // NumberStyles.None rejects signs, and zero is refused as no boot epoch.
            if (line.StartsWith("btime ", StringComparison.Ordinal)
                && long.TryParse(line.AsSpan(6).Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long seconds)
                && seconds > 0)
            {
                return seconds;
            }
        }
        // No usable btime line means the caller falls back to Process.StartTime.
        return null;
    }

    // /proc/[pid]/stat field 22 (start time), counted from 1. The process name (field 2)
    // can hold spaces and parentheses, so fields are counted from the last ')'.
    // Field 3 (state) is item 0 of the remainder, so field 22 is item 19.
    internal static long? ParseStartClockTicks(string procPidStat)
    {
        int close = procPidStat.LastIndexOf(')');
        if (close < 0)
        {
            return null;
        }
        // RemoveEmptyEntries lets runs of spaces and the trailing newline collapse, so item
        // positions stay fixed.
        string[] tail = procPidStat[(close + 1)..]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The file must hold at least 20 items after the last ')'; a shorter or non-numeric
        // extract yields null, which the caller turns into an exception.
        return tail.Length > 19
            && long.TryParse(tail[19], NumberStyles.None, CultureInfo.InvariantCulture, out long ticks)
                ? ticks
                : null;
    }

    private static long? TryReadBootTimeSeconds()
    {
        try
        {
            return ParseBootTimeSeconds(File.ReadAllText("/proc/stat"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // /proc/stat is part of proc(5). If it is unreadable there is no boot epoch to
            // normalise against; the caller falls back to Process.StartTime.
            return null;
        }
    }

    private static long ReadLinuxStartClockTicks(int pid)
    {
        string procPidStat;
        try
        {
            // A missing /proc entry means the process has gone, which is reported apart from other
            // read failures.
            procPidStat = File.ReadAllText("/proc/" + pid.ToString(CultureInfo.InvariantCulture) + "/stat");
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // InvalidOperationException, not Win32Exception: process exit is not an OS
            // error (errno 0).
            throw new InvalidOperationException($"Process {pid} has exited.", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new System.ComponentModel.Win32Exception(
                $"Process {pid} start time is unreadable: {exception.Message}");
        }
        return ParseStartClockTicks(procPidStat)
            ?? throw new System.ComponentModel.Win32Exception(
                $"Process {pid} start time is unreadable.");
    }
}
