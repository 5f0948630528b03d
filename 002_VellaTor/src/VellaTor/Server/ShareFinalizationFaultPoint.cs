/*
 * Named points in share finalization, running from before the blob write to after the metadata
 * commit.
 */
namespace VellaTor.Server;

internal enum ShareFinalizationFaultPoint
{
    BeforeBlobWrite,
    AfterBlobWrite,
    MetadataInsert,
    CreatedEventInsert,
    AfterMetadataCommit,
    AfterMetadataCommitCancellation
}
