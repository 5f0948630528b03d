using System.Linq;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Merges the newest log entries into the UI collection while reusing the existing
/// cards: the already displayed suffix that matches the start of the tail is rotated
/// to the front, surplus cards are removed and the remaining ones are updated or added.
/// </summary>
internal static class LogDisplayTail
{
    internal static void Apply(
        System.Collections.ObjectModel.ObservableCollection<LogEntryViewModel> display,
        System.Collections.Generic.IReadOnlyList<LogEntryViewModel> tail)
    {
        var preservedCount = 0;
        // Only the last tail.Count cards can match the tail start, so the search begins there and
        // shrinks the overlap one card at a time.
        var suffixStart = System.Math.Max(0, display.Count - tail.Count);
        while (suffixStart < display.Count)
        {
            var overlapCount = display.Count - suffixStart;
            var suffixStillValid = System.Linq.Enumerable
                .Range(0, overlapCount)
                .All(index => display[suffixStart + index].HasSameDisplayAs(tail[index]));
            if (suffixStillValid)
            {
                preservedCount = overlapCount;
                break;
            }

            suffixStart++;
        }

        if (preservedCount > 0)
        {
            var prefixLength = display.Count - preservedCount;
            for (var index = 0; index < prefixLength; index++)
            {
                // Rotates each unmatched leading card to the end, so the matched suffix ends up at
                // indices 0..preservedCount-1; e.g. display ABCD with tail CDE moves A, B to give
                // CDAB.
                display.Move(0, display.Count - 1);
            }
        }

        // Trims surplus cards from the end, which after the rotation holds the unmatched ones.
        while (display.Count > tail.Count)
        {
            display.RemoveAt(display.Count - 1);
        }

        // Preserved cards already match, so only later positions are updated in place or appended
        // as copies.
        for (var index = preservedCount; index < tail.Count; index++)
        {
            if (index < display.Count)
            {
                display[index].UpdateDisplayFrom(tail[index]);
            }
            else
            {
                display.Add(tail[index].CreateDisplayCopy());
            }
        }
    }
}
