/*
 * Classifies an upload failure as not transient, blob storage unavailable, or metadata write busy.
 */
namespace VellaTor.Server;

public enum UploadFailureKind
{
    NotTransient,
    BlobStorageUnavailable,
    MetadataWriteBusy
}
