internal partial class Program
{
    /// <summary>The same check as <see cref="MetadataDbExists"/>, under the name the upload-session cleanup uses.</summary>
    internal static bool HasServerDb(string dbPath) => MetadataDbExists(dbPath);
}
