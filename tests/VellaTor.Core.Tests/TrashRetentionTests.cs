/*
 * Tests TrashRetentionPolicy: its choice of trash entries to remove by age and by total size,
 * which reasons are removed automatically, parsing of the retention override, and lenient reading
 * of TrashReason from JSON.
 */
using VellaTor.Core.Trash;

namespace VellaTor.Core.Tests;

public class TrashRetentionTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Select_ExpiresByAgeThenEvictsOverCapOldestFirst()
    {
        var candidates = new[]
        {
            new TrashRetentionPolicy.Candidate("old", Now.AddDays(-31), 10),
            new TrashRetentionPolicy.Candidate("mid", Now.AddDays(-5), 60),
            new TrashRetentionPolicy.Candidate("new", Now.AddDays(-1), 60),
        };

        // old is 31 days past a 30-day limit, so it expires. mid and new then total 120 bytes,
        // over the 100-byte cap, and removing the older of the two (mid) brings the total to 60.
        var plan = TrashRetentionPolicy.Select(candidates, Now, TimeSpan.FromDays(30), maxBytes: 100);

        Assert.Equal(new[] { "old" }, plan.Expired.Select(c => c.Id));
        Assert.Equal(new[] { "mid" }, plan.OverCap.Select(c => c.Id));
    }

    [Fact]
    public void OnlyLocalDeletesAgeOut_AndBadOverridesAreRefused()
    {
        Assert.True(TrashRetentionPolicy.IsAutomaticallyEvictable(TrashReason.LocalDelete));
        Assert.False(TrashRetentionPolicy.IsAutomaticallyEvictable(TrashReason.RemoteOverwriteConflict));
        Assert.Equal(TimeSpan.FromDays(30), TrashRetentionPolicy.EffectiveRetention("4000"));
        Assert.False(TrashRetentionPolicy.TryParseRetentionOverride("-1", out _));
    }

    [Fact]
    public void TrashReason_ReadsOldAndUnknownNamesWithoutFailing()
    {
        // A kebab-case name, a Pascal-case name and an unknown name all deserialize; the unknown
        // one becomes an undefined enum value instead of an exception.
        var reasons = System.Text.Json.JsonSerializer.Deserialize<TrashReason[]>("[\"remote-delete\",\"LocalDelete\",\"from-the-future\"]")!;

        Assert.Equal(TrashReason.RemoteDelete, reasons[0]);
        Assert.Equal(TrashReason.LocalDelete, reasons[1]);
        Assert.False(Enum.IsDefined(reasons[2]));
    }
}
