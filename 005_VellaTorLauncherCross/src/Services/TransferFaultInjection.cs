namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The QA faults armed for this launcher process: the comma-separated names in
/// <c>VELLATOR_QA_FAULTS</c>, honoured only in an isolated QA run (its own storage), so a normal
/// install never injects a fault whatever its environment says.
/// </summary>
internal readonly record struct TransferFaultInjection(IReadOnlySet<string> Faults)
{
    public const string EnvironmentVariable = "VELLATOR_QA_FAULTS";

    public static TransferFaultInjection None { get; } = new(new HashSet<string>(StringComparer.Ordinal));

    public bool IsArmed(string fault) => Faults.Contains(fault);

    public static TransferFaultInjection Capture()
    {
        if (!LauncherRuntimeOptions.HasIsolatedQaStorage)
            return None;
        var raw = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(raw))
            return None;
        return new(raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.Ordinal));
    }
}
