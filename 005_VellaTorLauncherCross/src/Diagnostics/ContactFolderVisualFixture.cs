/*
 * Provides a fixed set of contacts and shared folders for rendering checks, with string ids used
 * as ordinal keys. Snapshot bundles both lists with a fixed revision, and the lookup helpers
 * search those same lists. Each contact's access list is derived from the folders' People entries,
 * so the folder data is the single source for who can reach which folder.
 */
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Deterministic renderer-only Contact Folder snapshot used exclusively by
/// explicit visual checkpoints. It never writes to user data or network state.
/// </summary>
internal static class ContactFolderVisualFixture
{
    /// <summary>
    /// These ids are matched with ordinal comparison everywhere in this class, so case must match
    /// exactly.
    /// </summary>
    public const string Maria = "user-maria";
    public const string Boris = "user-boris";
    public const string Ilya = "user-ilya";
    public const string CurrentUser = "user-me";
    public const string DesignAssets = "folder-design";
    public const string Invoices = "folder-invoices";
    public const string FamilyArchive = "folder-family";
    public const string Photos = "folder-photos";
    public const string BrandLibrary = "folder-brand";
    /// <summary>
    /// Passed unchanged into every snapshot, so all snapshots report the same revision.
    /// </summary>
    public const long SnapshotRevision = 44;

    /// <summary>
    /// Each call builds a new snapshot object but shares the same static contact and folder lists.
    /// </summary>
    public static ContactFolderSnapshot Snapshot() => new(
        SnapshotRevision,
        Contacts,
        Folders);

    /// <summary>
    /// First throws InvalidOperationException when no folder has the id, so callers must pass one
    /// of the folder constants.
    /// </summary>
    public static FolderAccessItem Folder(string folderId) =>
        Folders.First(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));

    /// <summary>
    /// Throws the same way for an unknown contact id.
    /// </summary>
    public static ContactListItem Contact(string contactUserId) =>
        Contacts.First(c => string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal));

    public static IReadOnlyList<(string DeviceId, string Name, string Detail)> OwnDevices(string folderId)
    {
        var devices = new (string DeviceId, string Name, string Detail)[]
        {
            ("dev-macbook", "MacBook Pro", "Это устройство · синхронизировано"),
            ("dev-windows", "Windows PC", "Синхронизировано"),
            ("dev-macmini", "Mac mini", "Синхронизировано")
        };
        // Clamps the folder's enabled device count to the three devices available; for example, a
        // count of 2 yields the first two devices.
        int count = Math.Clamp(Folder(folderId).EnabledOwnDeviceCount, 0, devices.Length);
        // The family folder returns only the third device, not the first one its count of 1 would
        // otherwise select.
        return folderId == FamilyArchive
            ? new[] { devices[2] }
            : devices.Take(count).ToArray();
    }

    /// <summary>
    /// Collects entries from every folder's People list; the first contact id matches three
    /// folders, the third matches none and gets an empty list.
    /// </summary>
    private static IReadOnlyList<FolderPersonAccess> AccessesFor(string contactUserId) => Folders
        .SelectMany(f => f.People)
        .Where(p => string.Equals(p.ContactUserId, contactUserId, StringComparison.Ordinal))
        .ToList();

    /// <summary>
    /// Later entries in an indexer initializer overwrite earlier ones with the same key instead of
    /// throwing.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ContactNames { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Maria] = "Мария Котова",
            [Boris] = "Борис Серов",
            [Ilya] = "Илья Петров"
        };

    /// <summary>
    /// Must stay declared above Contacts, because static initializers run in textual order and
    /// Contacts calls AccessesFor, which reads this list. Four folders are owned by CurrentUser and
    /// pass Unknown for the last two arguments; only the folder owned by another contact sets them.
    /// </summary>
    public static IReadOnlyList<FolderAccessItem> Folders { get; } = new[]
    {
        new FolderAccessItem(
            DesignAssets,
            "Design Assets",
            "~/VellaTor/Design Assets",
            CurrentUser,
            "Вы",
            IsOwner: true,
            EnabledOwnDeviceCount: 3,
            [
                new FolderPersonAccess(DesignAssets, "Design Assets", Maria,
                    FolderRole.Editor, MembershipState.Active),
                new FolderPersonAccess(DesignAssets, "Design Assets", Boris,
                    FolderRole.Reader, MembershipState.Active)
            ],
            FolderRole.Unknown,
            MembershipState.Unknown),
        new FolderAccessItem(
            Invoices,
            "Invoices 2026",
            "~/Documents/Invoices 2026",
            CurrentUser,
            "Вы",
            IsOwner: true,
            EnabledOwnDeviceCount: 2,
            [],
            FolderRole.Unknown,
            MembershipState.Unknown),
        new FolderAccessItem(
            FamilyArchive,
            "Family Archive",
            "/Volumes/Archive/Family",
            CurrentUser,
            "Вы",
            IsOwner: true,
            EnabledOwnDeviceCount: 1,
            [
                new FolderPersonAccess(FamilyArchive, "Family Archive", Maria,
                    FolderRole.Reader, MembershipState.Active)
            ],
            FolderRole.Unknown,
            MembershipState.Unknown),
        new FolderAccessItem(
            Photos,
            "Photos 2025",
            "~/Pictures/Photos 2025",
            CurrentUser,
            "Вы",
            IsOwner: true,
            EnabledOwnDeviceCount: 2,
            [
                new FolderPersonAccess(Photos, "Photos 2025", Maria,
                    FolderRole.Editor, MembershipState.Pending)
            ],
            FolderRole.Unknown,
            MembershipState.Unknown),
        new FolderAccessItem(
            BrandLibrary,
            "Brand Library",
            "~/VellaTor/Brand Library",
            Maria,
            "Мария Котова",
            IsOwner: false,
            EnabledOwnDeviceCount: 1,
            [
                new FolderPersonAccess(BrandLibrary, "Brand Library", Boris,
                    FolderRole.Reader, MembershipState.Active)
            ],
            FolderRole.Reader,
            MembershipState.Active)
    };

    /// <summary>
    /// The third contact omits the final argument, so that parameter takes its default value.
    /// </summary>
    public static IReadOnlyList<ContactListItem> Contacts { get; } = new[]
    {
        new ContactListItem(
            Maria,
            "Мария Котова",
            null,
            ContactStatus.Active,
            ContactPresence.Unavailable,
            7,
            AccessesFor(Maria),
            "maria.kotova@example.com"),
        new ContactListItem(
            Boris,
            "Борис Серов",
            null,
            ContactStatus.Active,
            ContactPresence.Unavailable,
            4,
            AccessesFor(Boris),
            "boris@example.com"),
        new ContactListItem(
            Ilya,
            "Илья Петров",
            null,
            ContactStatus.Active,
            ContactPresence.Unavailable,
            2,
            AccessesFor(Ilya))
    };
}
