/*
 * Log lines carry a level and text; output events pass them in batches.
 */
namespace BraraTia.SoundFoundation.Logs;

public enum OutputLevel
{
    Message,
    Warning,
    Error,
    OperationCommand,
}

public record LogLine(OutputLevel Level, string Text);

public record OutputLineEventArgs(IEnumerable<LogLine> Lines);
