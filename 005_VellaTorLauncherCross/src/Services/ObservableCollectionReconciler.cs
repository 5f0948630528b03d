using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Brings an ObservableCollection to parity with a desired key set without replacing rows
/// wholesale. The transfer history can shorten between renders as rows age out, so rows are
/// matched by key, moved or inserted into place, updated in place, and any surplus trailing
/// rows are removed at the end.
/// </summary>
internal static class ObservableCollectionReconciler
{
    /// <summary>
    /// Reorders and resizes <paramref name="target"/> to mirror <paramref name="desired"/> by key,
    /// applying <paramref name="updateExisting"/> to every row that was already present (including
    /// rows that were already in place) so property values track the latest snapshot.
    /// </summary>
    public static void ReconcileByKey<T, TKey>(
        ObservableCollection<T> target,
        IReadOnlyList<T> desired,
        Func<T, TKey> keySelector,
        Action<T, T> updateExisting,
        IEqualityComparer<TKey>? comparer = null)
    {
        comparer ??= EqualityComparer<TKey>.Default;
        for (var i = 0; i < desired.Count; i++)
        {
            var newRow = desired[i];
            var key = keySelector(newRow);
            // The fast path: a row already at its target index is updated in place and nothing is
            // moved.
            if (i < target.Count && comparer.Equals(keySelector(target[i]), key))
            {
                updateExisting(target[i], newRow);
                continue;
            }

            var foundAt = -1;
            // The search starts after i because rows before i are already settled to match
            // desired.
            for (var j = i + 1; j < target.Count; j++)
            {
                if (comparer.Equals(keySelector(target[j]), key)) { foundAt = j; break; }
            }
            if (foundAt >= 0)
            {
                // Moving keeps the existing row object, so bound views keep their state; only the
                // position changes.
                target.Move(foundAt, i);
                updateExisting(target[i], newRow);
            }
            else
            {
                // A new key takes the desired row object itself; updateExisting is not called for
                // it.
                target.Insert(i, newRow);
            }
        }

        // After the loop the first desired.Count rows match, so anything beyond is surplus and is
        // trimmed from the end.
        while (target.Count > desired.Count)
            target.RemoveAt(target.Count - 1);
    }
}
