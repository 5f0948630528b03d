namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A network failure that a later attempt may not meet: a cancellation, a timeout or an HTTP
/// failure, either as the exception itself or as its direct inner exception.
/// </summary>
public static class TransientNetworkError
{
    public static bool Is(Exception? ex) =>
        ex is TaskCanceledException or OperationCanceledException or TimeoutException or HttpRequestException
        || ex?.InnerException is TaskCanceledException or OperationCanceledException or TimeoutException or HttpRequestException;
}
