// Stands in for FastRsyncNet (no registry here serves it): the source of a basis signature for a delta builder.
namespace FastRsync.Signature;

public interface ISignatureReader
{
    FileSignature ReadSignature();
}
