/*
 * Runs the agent's root and service-state setup under a time limit and returns one result record.
 * Prepare hands PrepareWithinDeadline to AgentStartupGate.Run, which reports either a result, an
 * error or a timeout. A Stopwatch started before the gate is shared with the inner pass so that
 * its deadline checks measure the same span. When a native validator is supplied, the root is
 * checked and created first. Then dataless service paths are materialized, and the root, service
 * and state paths are created and re-checked. The hidden root is set and the device ID is resolved
 * last.
 */
using System.Diagnostics;

/// <summary>Final state of the agent pre-infrastructure root/configuration boundary.</summary>
internal sealed record RootStartupResult(
    RootStartupStatus Status,
    string? DeviceId,
    Exception? Error);

/// <summary>Bounded startup operations supplied by the agent call site.</summary>
internal sealed record RootStartupIo(
    Func<string, bool> DirectoryExists,
    Action<string> CreateDirectory,
    Func<string, bool> IsSafeFolderSessionPath,
    Action<string> SetHiddenServiceRoot,
    Func<string, string> LoadOrCreateDeviceId,
    Func<string, bool> IsDataless,
    Func<string, bool> TryMaterialize,
    Action<string>? ValidateNativeRoot = null);

/// <summary>Bounded startup barrier for ordinary agent root discovery and ID caching.</summary>
internal static class AgentRootStartup
{
    /// <returns>Ready state with device ID, removed root, unsafe path, materialization failure,
    /// failure, or timeout state.</returns>
    internal static RootStartupResult Prepare(
        string folderPath,
        string serviceRoot,
        string stateRoot,
        IReadOnlyList<string> serviceDirectories,
        IReadOnlyList<string> servicePaths,
        bool rootWasEstablished,
        string? configuredDeviceId,
        RootStartupIo io,
        TimeSpan timeout)
    {
        // The io object and both lists are used inside the gated pass, so a null value fails here
        // before the gate starts.
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(serviceDirectories);
        ArgumentNullException.ThrowIfNull(servicePaths);
        // A zero or negative timeout becomes 1 ms, so the gate and the clock comparisons always
        // get a positive deadline.
        if (timeout <= TimeSpan.Zero)
            timeout = TimeSpan.FromMilliseconds(1);
        // The clock starts before the gate runs, so the inner checks count the same elapsed time
        // that the gate limits.
        var clock = Stopwatch.StartNew();
        var result = AgentStartupGate.Run(
            () => PrepareWithinDeadline(
                folderPath, serviceRoot, stateRoot, serviceDirectories, servicePaths,
                rootWasEstablished, configuredDeviceId, io, timeout, clock),
            timeout);
        // Only a gate-owned timeout remains timed out; reported errors remain errors.
        if (result.TimedOut)
            return new(RootStartupStatus.TimedOut, null, null);
        if (result.Error is not null)
            return new(RootStartupStatus.Failed, null, result.Error);
        // Here the gate reported neither a timeout nor an error, so the value is whatever
        // PrepareWithinDeadline returned, including its own TimedOut, Removed or UnsafePath
        // results.
        return result.Value!;
    }
    internal static RootStartupResult PrepareWithinDeadline(
        string folderPath, string serviceRoot, string stateRoot,
        IReadOnlyList<string> serviceDirectories, IReadOnlyList<string> servicePaths,
        bool rootWasEstablished, string? configuredDeviceId, RootStartupIo io,
        TimeSpan timeout, Stopwatch clock)
    {
        // This records whether the native pre-pass already created the root, so that the main pass
        // does not create it a second time.
        var createdNativeRoot = false;
        // The native pre-pass runs only when a validator is supplied.
        if (io.ValidateNativeRoot is not null)
        {
            var rootExists = io.DirectoryExists(folderPath);
            // A root that existed earlier but is gone now reports Removed instead of being
            // silently recreated.
            if (rootWasEstablished && !rootExists)
                return new(RootStartupStatus.Removed, null, null);
            if (!io.IsSafeFolderSessionPath(folderPath))
                return new(RootStartupStatus.UnsafePath, null, null);
            if (clock.Elapsed >= timeout)
                return new(RootStartupStatus.TimedOut, null, null);
            if (!rootExists)
            {
                io.CreateDirectory(folderPath);
                createdNativeRoot = true;
                // Safety is checked again once the directory exists, so a path that becomes unsafe
                // on creation is rejected.
                if (!io.IsSafeFolderSessionPath(folderPath))
                    return new(RootStartupStatus.UnsafePath, null, null);
            }
            var unsafeParent = ValidateExisting(io, folderPath, timeout, clock);
            if (unsafeParent is not null)
                return unsafeParent;
        }
        // A dataless path must be materialized. It fails both when TryMaterialize returns false
        // and when the path is still dataless after a reported success.
        foreach (var path in servicePaths)
        {
            if (!io.IsDataless(path))
                continue;
            if (!io.TryMaterialize(path) || io.IsDataless(path))
                return new(RootStartupStatus.DatalessServiceState, null, null);
        }
        // The root's existence and safety are re-checked because materialization ran after the
        // earlier checks.
        if (rootWasEstablished && !io.DirectoryExists(folderPath))
            return new(RootStartupStatus.Removed, null, null);
        if (!io.IsSafeFolderSessionPath(folderPath))
            return new(RootStartupStatus.UnsafePath, null, null);
        if (!createdNativeRoot)
        {
            io.CreateDirectory(folderPath);
        }
        if (!io.IsSafeFolderSessionPath(folderPath))
            return new(RootStartupStatus.UnsafePath, null, null);
        // ValidateExisting returns null at once without a validator, so only the
        // IsSafeFolderSessionPath checks guard that case.
        var unsafe_ = ValidateExisting(io, folderPath, timeout, clock);
        if (unsafe_ is not null)
            return unsafe_;
        if (!io.IsSafeFolderSessionPath(serviceRoot) || !io.IsSafeFolderSessionPath(stateRoot))
            return new(RootStartupStatus.UnsafePath, null, null);
        // Each directory is checked before and after creation. The first failure returns, and
        // directories created earlier are left in place.
        foreach (var path in serviceDirectories)
        {
            if (!io.IsSafeFolderSessionPath(path))
                return new(RootStartupStatus.UnsafePath, null, null);
            io.CreateDirectory(path);
            if (!io.IsSafeFolderSessionPath(path))
                return new(RootStartupStatus.UnsafePath, null, null);
        }
        // The device-id file path is also checked before the hidden root is set and the ID is read
        // or written.
        if (!io.IsSafeFolderSessionPath(serviceRoot) || !io.IsSafeFolderSessionPath(stateRoot) ||
            !io.IsSafeFolderSessionPath(Path.Combine(stateRoot, "device-id")))
            return new(RootStartupStatus.UnsafePath, null, null);
        io.SetHiddenServiceRoot(serviceRoot);
        // A configured ID, even an empty one, wins. LoadOrCreateDeviceId is called only when the
        // configured ID is null.
        var deviceId = configuredDeviceId ?? io.LoadOrCreateDeviceId(stateRoot);
        return new(RootStartupStatus.Ready, deviceId, null);
    }

    /// <summary>
    /// Returns null on success or a terminal status. The deadline is tested both before and after
    /// the validator, since the validator itself can overrun it.
    /// </summary>
    private static RootStartupResult? ValidateExisting(
        RootStartupIo io, string folderPath, TimeSpan timeout, Stopwatch clock)
    {
        if (io.ValidateNativeRoot is null)
            return null;
        if (clock.Elapsed >= timeout)
            return new(RootStartupStatus.TimedOut, null, null);
        try
        {
            // Only the two exception types caught below map to UnsafePath. Any other exception
            // propagates to the gate and becomes Failed.
            io.ValidateNativeRoot(folderPath);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 0x112B)
        {
            return new(RootStartupStatus.UnsafePath, null, null);
        }
        catch (VellaTor.Agent.UnsafeInboundMutationPathException)
        {
            return new(RootStartupStatus.UnsafePath, null, null);
        }
        return clock.Elapsed >= timeout
            ? new(RootStartupStatus.TimedOut, null, null)
            : null;
    }
}
