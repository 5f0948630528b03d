namespace VellaTor.Core.Crypto;

/// <summary>
/// Decides how one upload leaves the device. A folder is end-to-end encrypted only when its owner
/// turned E2E on and every device in it can decrypt; then an upload is encrypted when this device
/// holds the folder key and held back (never sent as plaintext) when it does not. Any other folder
/// ships its bytes as they are.
/// </summary>
public static class EncryptionPolicy
{
    public enum UploadDecision
    {
        /// <summary>The folder is not end-to-end encrypted; the bytes go as they are.</summary>
        PassThrough = 0,
        /// <summary>Encrypt with the folder key before upload.</summary>
        Encrypt = 1,
        /// <summary>The folder needs encryption but this device cannot encrypt yet; keep the upload queued.</summary>
        Hold = 2,
        /// <summary>The name older callers use for <see cref="Hold"/>.</summary>
        Held = Hold,
    }

    public static UploadDecision DecideUpload(bool folderEnabled, bool allDevicesSupported, bool clientCanEncrypt)
    {
        if (!folderEnabled || !allDevicesSupported) return UploadDecision.PassThrough;
        return clientCanEncrypt ? UploadDecision.Encrypt : UploadDecision.Hold;
    }
}
