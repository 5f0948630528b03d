/*
 * Describes one send request as a fixed set of nested variants, each tying one kind of content (a
 * single file, several files, or a clipboard bundle) to one kind of destination. Each constructor
 * checks its arguments before storing them and passes the matching route tag to the shared base.
 * File variants run their optional note through NormalizeNote, and the multi-file variants copy
 * their list through FreezeFiles. The clipboard variants carry no note.
 */
namespace VellaTor.Core.Transfers;

public abstract record SendOperation
{
    /// <summary>
    /// The constructor is private, so only the records nested here can derive from this type. That
    /// keeps the variants to exactly these seven, and each one sets Route to its own value.
    /// </summary>
    private SendOperation(SendOperationRoute route) => Route = route;
    public SendOperationRoute Route { get; }

    /// <summary>
    /// Passes the note to TransferNoteText.Validate and returns the Text from the result. If the
    /// result reports IsTooLong, it throws instead, and the message includes the measured Length.
    /// Every file variant calls this, so its Note holds the returned text and not the raw argument.
    /// </summary>
    private protected static string NormalizeNote(string? note)
    {
        var result = TransferNoteText.Validate(note);
        return result.IsTooLong
            ? throw new ArgumentException(
                $"A file comment is limited to {4096} UTF-16 units; this one is {result.Length}.",
                nameof(note))
            : result.Text;
    }

    /// <summary>
    /// Checks the caller's list and returns a copy that later changes to that list cannot affect.
    /// </summary>
    private static IReadOnlyList<SendFileIdentity> FreezeFiles(IReadOnlyList<SendFileIdentity> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var count = files.Count;
        // The count must be 2 to 100 inclusive. A list of 1 file or of 101 files throws, while 2
        // or 100 files pass. A null element anywhere in the list also throws, so every stored
        // entry is non-null.
        if (count < 2 || count > 100 || files.Any(static file => file is null))
        {
            throw new ArgumentException("A file collection contains between two and 100 files.", nameof(files));
        }

        // ToArray takes a snapshot of the list, and AsReadOnly wraps that snapshot so callers
        // cannot cast the result back to an array and change it.
        return Array.AsReadOnly(files.ToArray());
    }

    /// <summary>
    /// A single file sent to one of the user's own devices.
    /// </summary>
    public sealed record FileToOwnDevice : SendOperation
    {
        public FileToOwnDevice(
            SendFileIdentity content,
            SendDestination.OwnDevice destination,
            string? note = null)
            : base(SendOperationRoute.FileToOwnDevice)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
            Note = NormalizeNote(note);
        }

        public SendFileIdentity Content { get; }
        public SendDestination.OwnDevice Destination { get; }
        public string Note { get; }
    }

    public sealed record FileToContact : SendOperation
    {
        public FileToContact(
            SendFileIdentity content,
            SendDestination.Contact destination,
            string? note = null)
            : base(SendOperationRoute.FileToContact)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
            Note = NormalizeNote(note);
        }

        public SendFileIdentity Content { get; }
        public SendDestination.Contact Destination { get; }
        public string Note { get; }
    }

    /// <summary>
    /// Two or more files sent to an own device. A single file must use FileToOwnDevice, because
    /// FreezeFiles rejects a list with fewer than two entries.
    /// </summary>
    public sealed record FilesToOwnDevice : SendOperation
    {
        public FilesToOwnDevice(
            IReadOnlyList<SendFileIdentity> files,
            SendDestination.OwnDevice destination,
            string? note = null)
            : base(SendOperationRoute.FilesToOwnDevice)
        {
            Files = FreezeFiles(files);
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
            Note = NormalizeNote(note);
        }

        public IReadOnlyList<SendFileIdentity> Files { get; }
        public SendDestination.OwnDevice Destination { get; }
        public string Note { get; }
    }

    public sealed record FilesToContact : SendOperation
    {
        public FilesToContact(
            IReadOnlyList<SendFileIdentity> files,
            SendDestination.Contact destination,
            string? note = null)
            : base(SendOperationRoute.FilesToContact)
        {
            Files = FreezeFiles(files);
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
            Note = NormalizeNote(note);
        }

        public IReadOnlyList<SendFileIdentity> Files { get; }
        public SendDestination.Contact Destination { get; }
        public string Note { get; }
    }

    /// <summary>
    /// A share link accepts only a single file. No multi-file link variant exists.
    /// </summary>
    public sealed record FileToLink : SendOperation
    {
        public FileToLink(
            SendFileIdentity content,
            SendDestination.ShareLink destination,
            string? note = null)
            : base(SendOperationRoute.FileToLink)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
            Note = NormalizeNote(note);
        }

        public SendFileIdentity Content { get; }
        public SendDestination.ShareLink Destination { get; }
        public string Note { get; }
    }

    /// <summary>
    /// Clipboard sends refer to a bundle only by its identity and take no note.
    /// </summary>
    public sealed record ClipboardToOwnDevice : SendOperation
    {
        public ClipboardToOwnDevice(
            SendClipboardIdentity content,
            SendDestination.OwnDevice destination)
            : base(SendOperationRoute.ClipboardToOwnDevice)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
        }

        public SendClipboardIdentity Content { get; }
        public SendDestination.OwnDevice Destination { get; }
    }

    public sealed record ClipboardToContact : SendOperation
    {
        public ClipboardToContact(
            SendClipboardIdentity content,
            SendDestination.Contact destination)
            : base(SendOperationRoute.ClipboardToContact)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
        }

        public SendClipboardIdentity Content { get; }
        public SendDestination.Contact Destination { get; }
    }
}
