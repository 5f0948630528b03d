namespace VellaTor.Core.Transfers;

/// <summary>Where handling an encrypted transfer payload failed.</summary>
public enum ManualTransferPayloadStage
{
    /// <summary>Reading the payload from the relay.</summary>
    Download,

    /// <summary>Writing it to local staging.</summary>
    Stage,

    /// <summary>Opening (decrypting and authenticating) it.</summary>
    Decrypt,

    /// <summary>Checking it against its manifest (length and hash).</summary>
    Verify,
}
