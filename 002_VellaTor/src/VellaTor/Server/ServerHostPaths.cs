namespace VellaTor.Server;

/// <summary>
/// Builds the web application options with the content root set to the
/// application base directory.
/// </summary>
public static class ServerHostPaths
{
    /// <summary>
    /// Pins the content root to the application base directory, so relative content paths resolve
    /// the same way whatever the working directory at launch.
    /// </summary>
    public static Microsoft.AspNetCore.Builder.WebApplicationOptions CreateWebApplicationOptions(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return new Microsoft.AspNetCore.Builder.WebApplicationOptions
        {
            Args = args,
            ContentRootPath = System.IO.Path.GetFullPath(AppContext.BaseDirectory),
        };
    }
}
