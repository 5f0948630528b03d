namespace VellaTor.Agent;

/// <summary>
/// One sealed upload artifact: the file holding the folder-key ciphertext of a queued upload and
/// the identity (length and SHA-256) of exactly those bytes, which is what the relay receives.
/// </summary>
internal sealed record EncryptedUploadArtifact(string Path, ProducedUploadDigestStream.Digest Identity);
