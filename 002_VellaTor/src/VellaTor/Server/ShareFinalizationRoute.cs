/*
 * Whether a share is finalized in one direct step or in chunks.
 */
namespace VellaTor.Server;

internal enum ShareFinalizationRoute
{
    Direct,
    Chunked
}
