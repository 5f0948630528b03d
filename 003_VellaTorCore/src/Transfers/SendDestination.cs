/*
 * Describes where a file is sent: one of the user's own devices, a contact, or a share link. Each
 * case validates its input when it is constructed.
 */
namespace VellaTor.Core.Transfers;

public abstract record SendDestination
{
    /// <summary>
    /// Because the base constructor is private, only the nested records can derive from it. This
    /// keeps the set of destinations closed to these three cases.
    /// </summary>
    private SendDestination() { }

    public sealed record OwnDevice : SendDestination
    {
        public OwnDevice(string deviceId, string? displayName)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                throw new ArgumentException("A destination device is required.", nameof(deviceId));

            // Ids are trimmed and display names are optional. A null display name becomes an empty
            // string, so DisplayName is never null.
            DeviceId = deviceId.Trim();
            DisplayName = displayName?.Trim() ?? string.Empty;
        }

        public string DeviceId { get; }
        public string DisplayName { get; }
    }

    public sealed record Contact : SendDestination
    {
        public Contact(string contactId, string? displayName)
        {
            if (string.IsNullOrWhiteSpace(contactId))
                throw new ArgumentException("A destination contact is required.", nameof(contactId));

            ContactId = contactId.Trim();
            DisplayName = displayName?.Trim() ?? string.Empty;
        }

        public string ContactId { get; }
        public string DisplayName { get; }
    }

    public sealed record ShareLink : SendDestination
    {
        public ShareLink(SendShareLinkOptions options)
        {
            // A share link cannot exist without options, so null throws here and not when the link
            // is used.
            Options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public SendShareLinkOptions Options { get; }
    }
}
