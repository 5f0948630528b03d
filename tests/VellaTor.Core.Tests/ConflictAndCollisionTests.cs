/*
 * Covers ConflictPathBuilder's naming with a caller-supplied existence check, and
 * CaseVariantCollision's rules for paths whose names differ only by case or Unicode normalization.
 */
using VellaTor.Core.Conflicts;
using VellaTor.Core.Sync;

namespace VellaTor.Core.Tests;

public class ConflictAndCollisionTests
{
    [Fact]
    public void ConflictPath_SkipsTakenNames()
    {
        var taken = new HashSet<string> { Path.Combine("docs", "a.conflict-s1.txt") };

        Assert.Equal(Path.Combine("docs", "a.conflict-s1.txt"), ConflictPathBuilder.Build(Path.Combine("docs", "a.txt"), "s1", _ => false));
        // When the plain conflict name is taken, the builder appends -2 after the suffix and
        // before the extension.
        Assert.Equal(Path.Combine("docs", "a.conflict-s1-2.txt"), ConflictPathBuilder.Build(Path.Combine("docs", "a.txt"), "s1", taken.Contains));
    }

    [Fact]
    public void CaseVariant_TrackedSpellingWins()
    {
        // A fake directory listing: the root holds two spellings of one folder, and every other
        // folder holds a.txt.
        IReadOnlyCollection<string> Siblings(string parent, string name) =>
            parent.Length == 0 ? new[] { "Docs", "docs" } : new[] { "a.txt" };

        var rewritten = CaseVariantCollision.FindSyncingVariant("Docs/a.txt", Siblings, path => path == "docs");

        Assert.Equal("docs/a.txt", rewritten);
        Assert.Null(CaseVariantCollision.FindSyncingVariant("docs/a.txt", Siblings, path => path == "docs"));
    }

    [Fact]
    public void CaseVariant_UntrackedGroupPicksTheOrdinalSmallest_AndNfcFormsCollide()
    {
        // Ordinal comparison puts 'R' (0x52) before 'r' (0x72), so Readme wins.
        Assert.Equal("Readme", CaseVariantCollision.SelectWinner(new[] { "readme", "Readme" }, _ => false));
        Assert.True(CaseVariantCollision.NamesShareIdentity("Caf\u00e9", "cafe\u0301"));
        Assert.False(CaseVariantCollision.NamesShareIdentity("cafe", "caf\u00e9"));
    }
}
