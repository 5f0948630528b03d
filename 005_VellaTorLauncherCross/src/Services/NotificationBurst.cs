using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The current attention burst the POSIX sinks share. Fresh and update state changes can arrive
/// as several separate batches, so each sink is handed the whole burst — its count, the last
/// body, and the first title — rather than recounting raw notifications or echoing the title.
/// </summary>
internal sealed class NotificationBurst
{
    private readonly List<string> _distinctBodies = new();

    internal string Title { get; private set; } = string.Empty;
    internal string Body { get; private set; } = string.Empty;
    internal string FirstTitle { get; private set; } = string.Empty;
    internal int Count { get; private set; }

    internal IReadOnlyList<string> DistinctBodies => _distinctBodies;

    internal void Add(string title, string body, int count)
    {
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
        // The first title is captured only while the burst is empty, so later batches change Title
        // but never FirstTitle.
        if (Count == 0) FirstTitle = title;
        Title = title;
        Body = body;
        // Checked so an overflowing total throws rather than wrapping to a negative count.
        Count = checked(Count + count);
        // At most 32 bodies are kept, and an ordinal duplicate is never added twice; the summary
        // needs only the first and the distinct total.
        if (_distinctBodies.Count < 32 && !_distinctBodies.Contains(body, StringComparer.Ordinal))
            _distinctBodies.Add(body);
    }

    /// <summary>
    /// For example three distinct bodies give the first body plus the number 2 for the "and more"
    /// text.
    /// </summary>
    internal string AttentionBody() =>
        _distinctBodies.Count switch
        {
            0 => Body,
            1 => _distinctBodies[0],
            _ => Loc.TF("Notify_Attention_AndMore", _distinctBodies[0], _distinctBodies.Count - 1),
        };
}
