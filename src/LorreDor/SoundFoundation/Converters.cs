/*
 * Runs an external converter with the input and output paths as its two arguments, then logs the
 * output path. A failing run throws before that log line is added.
 */
using BraraTia.SoundFoundation.Logs;

namespace BraraTia.SoundFoundation.Conversion.BraraTiaBinary;

public abstract record ExternalConverter(string ConverterExePath)
{
    public void Convert(string inputFilePath, string outputFilePath, List<LogLine> lines)
    {
        CommandRunner.Run(ConverterExePath, new[] { inputFilePath, outputFilePath }, null, lines);
        lines.Add(new LogLine(OutputLevel.Message, outputFilePath));
    }
}

public record SequenceSoundTextConverter(string ConverterExePath) : ExternalConverter(ConverterExePath);

public record SmfConverter(string ConverterExePath) : ExternalConverter(ConverterExePath);
