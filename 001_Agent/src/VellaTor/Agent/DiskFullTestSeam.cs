namespace VellaTor.Agent;

/// <summary>
/// Lets an end-to-end test exercise the agent's disk-full handling without filling a real disk:
/// with <c>VELLATOR_TEST_FORCE_DISK_FULL=1</c> the agent reports zero free space.
/// </summary>
internal static class DiskFullTestSeam
{
    internal const string VariableName = "VELLATOR_TEST_FORCE_DISK_FULL";

    internal static bool IsForced() =>
        string.Equals(Environment.GetEnvironmentVariable(VariableName)?.Trim(), "1", StringComparison.Ordinal);
}
