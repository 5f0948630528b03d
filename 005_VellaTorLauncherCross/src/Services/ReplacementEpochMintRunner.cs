using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Mints the replacement account epoch before a reset is published: given the reset client, the
/// account, the folders the account knows, the settings captured before the reset and the device
/// that holds the folder keys, it answers whether every replacement wrap was verified readable.
/// A desktop without a key-authority role has no runner, and the reset then goes ahead without one.
/// </summary>
internal delegate Task<MainWindow.ReplacementEpochParticipation.PrepareResult> ReplacementEpochMintRunner(
    AccountClient client,
    string userId,
    IReadOnlyList<FolderEntry> priorFolders,
    LauncherSettings? capturedSettings,
    string folderKeyDeviceId);
