/*
 * Internal enum naming known diagnostic states, such as restage, upload-session, folder-access and
 * keyset conditions, each pinned to an explicit numeric value.
 */
namespace VellaTor.Core.Diagnostics;

internal enum KnownStateNotice
{
    RestageNoLocalDonor = 0,
    RestageCommitPending = 1,
    RestageTreadmill = 2,
    UploadSessionCleanup = 3,
    GlobalProgressStranded = 4,
    DeviceRefreshWatchdog = 5,
    ClientServerVersionSkew = 6,
    FolderAccessDenied = 7,
    FolderAccessNotFound = 8,
    KeysetNotCurrent = 9,
    KeysetNoLocal = 10,
    PaddleCorrelationNotFound = 11,
    PaddleCustomerUnlinked = 12,
}
