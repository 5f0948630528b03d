namespace VellaTor.Core.Trash;

/// <summary>
/// Version-context stamps a Trash capture may carry.
///
/// Every field is <b>nullable and optional</b>: a stamp whose value could not be
/// derived cleanly stays null rather than inventing a value. The label stamps
/// (<see cref="AuthorLabel"/> / <see cref="ActorLabel"/>) are capped to
/// <see cref="MaxLabelLength"/> characters whenever they are set.
/// </summary>
/// <param name="EntryKind">High-level entry-kind classification (e.g. <c>folder</c> /
/// <c>image</c> / <c>document</c> / <c>other</c>). Null when unknown.</param>
/// <param name="VersionCreatedAtUtc">When this saved version came into being. Null when
/// unknown.</param>
/// <param name="AuthorLabel">The saved version's author identity. Stored capped
/// (first 256 characters).</param>
/// <param name="AuthorScope">The ownership group the author label is scoped to. Null when
/// unknown.</param>
/// <param name="ActorLabel">The actor identity. Stored capped (first 256 characters).</param>
/// <param name="ActorScope">The ownership group the actor label is scoped to. Null alongside
/// a null label.</param>
public sealed record TrashVersionInfo(
    string? EntryKind = null,
    DateTimeOffset? VersionCreatedAtUtc = null,
    string? AuthorLabel = null,
    string? AuthorScope = null,
    string? ActorLabel = null,
    string? ActorScope = null)
{
    /// <summary>
    /// The per-field length cap for the label stamps (<see cref="AuthorLabel"/> /
    /// <see cref="ActorLabel"/>). Both the constructor and the init accessors cap any
    /// supplied label.
    /// </summary>
    public const int MaxLabelLength = 256;

    /// <summary>
    /// The positional parameters feed these initializers because the explicit properties replace
    /// the generated ones, so constructor values are capped here. A 300-character label is stored
    /// as its first 256 characters.
    /// </summary>
    private readonly string? _authorLabel = CapLabel(AuthorLabel);
    private readonly string? _actorLabel = CapLabel(ActorLabel);

    /// <summary>The saved version's author identity, capped to <see cref="MaxLabelLength"/>.</summary>
    public string? AuthorLabel
    {
        get => _authorLabel;
        // Init runs for object initializers and for `with` expressions, so a label set through a
        // copy is capped as well.
        init => _authorLabel = CapLabel(value);
    }

    /// <summary>The actor identity, capped to <see cref="MaxLabelLength"/>.</summary>
    public string? ActorLabel
    {
        get => _actorLabel;
        init => _actorLabel = CapLabel(value);
    }

    /// <summary>Caps a label to <see cref="MaxLabelLength"/> chars (null/short
    /// pass through).</summary>
    public static string? CapLabel(string? label) =>
        label is null || label.Length <= MaxLabelLength
            ? label
            : label[..MaxLabelLength];

    /// <summary>
    /// Attach an entry kind to an existing <see cref="TrashVersionInfo"/>, preserving
    /// <paramref name="info"/>'s other stamps.
    ///
    /// <para>The entry kind is applied only when <paramref name="info"/> carries none; an
    /// existing kind wins and <paramref name="info"/> is returned unchanged.</para>
    ///
    /// <para>A null <paramref name="info"/> yields a record carrying only the entry kind.</para>
    /// </summary>
    /// <param name="info">The template whose stamps are preserved; may be null.</param>
    /// <param name="entryKind">The kind to use when <paramref name="info"/> carries no kind
    /// of its own.</param>
    public static TrashVersionInfo WithDefaultEntryKind(TrashVersionInfo? info, string entryKind)
    {
        // A null template yields a record with only the kind, the same as ForEntryKind.
        if (info is null)
        {
            // No template: just the kind, no other stamps.
            return new TrashVersionInfo(entryKind);
        }

        // A whitespace-only kind counts as absent and is replaced. The `with` copy keeps every
        // other stamp, including the already-capped labels.
        return string.IsNullOrWhiteSpace(info.EntryKind) ? info with { EntryKind = entryKind } : info;
    }

    /// <summary>Build a record carrying only the given entry kind.</summary>
    public static TrashVersionInfo ForEntryKind(string entryKind)
    {
        return new TrashVersionInfo(entryKind);
    }
}
