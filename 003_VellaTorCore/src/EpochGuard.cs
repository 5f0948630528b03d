namespace VellaTor.Core;

/// <summary>The clock account-epoch checks read, so every guard compares against one time source.</summary>
public static class EpochGuard
{
    public static class Clock
    {
        public static DateTimeOffset NowUtc() => DateTimeOffset.UtcNow;
    }
}
