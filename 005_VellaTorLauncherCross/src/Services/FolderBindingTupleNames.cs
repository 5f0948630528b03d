namespace VellaTor.Launcher.Cross.Services;

/// <summary>The name the transfer-root checks read on a captured (folder id, local path) binding.</summary>
internal static class FolderBindingTupleNames
{
    extension((string FolderId, string LocalPath) binding)
    {
        /// <summary>The folder's local root.</summary>
        public string Path => binding.LocalPath;
    }
}
