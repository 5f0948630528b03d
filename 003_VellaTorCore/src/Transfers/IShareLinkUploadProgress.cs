namespace VellaTor.Core.Transfers;

/// <summary>
/// A share-link upload progress sink that also wants to know when a resumed upload found none
/// of its earlier chunks retained by the relay and starts again from zero.
/// </summary>
public interface IShareLinkUploadProgress
{
    void ReportNoRetainedChunks();
}
