/*
 * Watches redirected standard input in the Testing environment and stops the host when an input
 * line exactly equals a 64-character lowercase hex token. Start returns a completed task when any
 * precondition fails; otherwise a background loop reads one character at a time until input ends,
 * a line matches, or the application starts stopping.
 */
namespace VellaTor.Server;

using Microsoft.Extensions.Hosting;

/// <summary>
/// Developer-process teardown for an isolated Testing host.
/// It exists only after an explicit Testing launch, is inert unless stdin is
/// redirected, and compares a launch-generated line without exposing tokens.
/// </summary>
public static class TestingProcessShutdown
{
    public const string TokenEnvironmentVariable = "VELLATOR_TEST_SHUTDOWN_TOKEN";

    public static Task Start(
        string environmentName,
        bool inputRedirected,
        string? token,
        TextReader input,
        IHostApplicationLifetime lifetime)
    {
        // A wrong length or any uppercase or non-hex character disables the watcher, so no input
        // is read.
        if (
            !string.Equals(environmentName, "Testing", StringComparison.Ordinal)
            || !inputRedirected
            || token is null
            || token.Length != 64
            || token.Any(value => value is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
        )
            return Task.CompletedTask;

        return Task.Run(async () =>
        {
            // The 65 slots hold the 64 token characters plus an optional trailing carriage return.
            char[] line = new char[65];
            char[] single = new char[1];
            int length = 0;
            bool overflow = false;
            try
            {
                // The read observes ApplicationStopping, so cancellation during shutdown ends the
                // loop quietly through the filtered catch below.
                while (await input.ReadAsync(single.AsMemory(), lifetime.ApplicationStopping) != 0)
                {
                    char value = single[0];
                    if (value == '\n')
                    {
                        // For a line ending in "\r\n", end drops the '\r', so CRLF and LF line
                        // endings compare the same.
                        int end = length > 0 && line[length - 1] == '\r' ? length - 1 : length;
                        if (
                            !overflow
                            && end == token.Length
                            && line.AsSpan(0, end).SequenceEqual(token.AsSpan())
                        )
                        {
                            lifetime.StopApplication();
                            return;
                        }
                        length = 0;
                        overflow = false;
                        continue;
                    }
                    // Characters past 65 are dropped and mark the line as overflowed, so a longer
                    // line cannot match on its prefix.
                    if (length < line.Length) line[length++] = value;
                    else overflow = true;
                }
            }
            catch (OperationCanceledException) when (lifetime.ApplicationStopping.IsCancellationRequested) { }
            catch (IOException) { }
        });
    }
}
