/*
 * Declares the conversion service contract and its settings: option flags, output extensions,
 * format signatures and the external converters. CommandRunner runs a process in a given folder
 * and records the command line and every line of its output into a shared log list. It turns a
 * non-zero exit code into an exception so that callers can report the failure.
 */
using System.Diagnostics;
using BraraTia.SoundFoundation.Conversion.BraraTiaBinary;
using BraraTia.SoundFoundation.FileFormats.BraraTiaBinary;
using BraraTia.SoundFoundation.Logs;
using BraraTia.SoundFoundation.Projects;

namespace BraraTia.SoundFoundation.Conversion;

public interface ISoundProjectConvertService
{
    event EventHandler<OutputLineEventArgs> OutputLine;

    event EventHandler<SoundProjectConvertEventArgs> EndConvert;

    uint ParallelConversionCountMax { get; set; }

    bool IsPreConvertCommandsIgnored { get; set; }

    bool IsPostConvertCommandsIgnored { get; set; }

    /// <summary>
    /// In the shown implementation Convert and Reconvert start the work in the background and
    /// return, and Wait blocks until that work ends.
    /// </summary>
    void Convert(SoundProjectService projectService);

    void Reconvert(SoundProjectService projectService);

    void Wait();
}

public record SoundProjectConvertEventArgs(bool Succeeded);

public class SoundProjectConversionTraits
{
    public SoundProjectConversionTraits(bool isBigEndian)
    {
    }

    public SoundIntermediateOutputTraits IntermediateOutputTraits { get; set; }

    public SoundBinaryOutputTraits BinaryOutputTraits { get; set; }

    public BinaryFileInfo BinaryFileInfo { get; set; }

    public string SequenceSoundTextConverterPath { get; set; }

    public string SmfConverterPath { get; set; }

    public SequenceSoundTextConverter SequenceSoundTextConverter { get; set; }

    public SmfConverter SmfConverter { get; set; }

    public SequenceSoundBinaryReader SequenceSoundBinaryReader { get; set; }
}

public class SoundBinaryOutputTraits
{
    public string BankBinaryFileExtension { get; set; }

    public string SequenceSoundBinaryFileExtension { get; set; }

    public string SoundArchiveBinaryFileExtension { get; set; }

    public string StreamSoundBinaryFileExtension { get; set; }

    public string StreamSoundPrefetchBinaryFileExtension { get; set; }

    public string WaveArchiveBinaryFileExtension { get; set; }

    public string WaveBinaryFileExtension { get; set; }

    public string WaveSoundBinaryFileExtension { get; set; }

    public string GroupBinaryFileExtension { get; set; }
}

internal static class CommandRunner
{
    public static void Run(string fileName, string[] arguments, string workingDirectory, List<LogLine> lines)
    {
        // The command line is logged before the process starts, so it appears even if the command
        // then fails.
        var commandLine = fileName + " " + String.Join(" ", arguments);
        lines.Add(new LogLine(OutputLevel.OperationCommand, commandLine));

        var startInfo = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = new Process() { StartInfo = startInfo };
        // Output events arrive on other threads, so Add locks the list; a null line marks the end
        // of a stream and is dropped.
        process.OutputDataReceived += (sender, e) => Add(lines, OutputLevel.Message, e.Data);
        process.ErrorDataReceived += (sender, e) => Add(lines, OutputLevel.Error, e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The parameterless wait also waits for the asynchronous readers, so all output is in the
        // list before the exit code is checked.
        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            // Lines gathered so far stay in the list for the caller's error report.
            throw new InvalidOperationException(commandLine + " failed with exit code " + process.ExitCode);
        }
    }

    private static void Add(List<LogLine> lines, OutputLevel level, string text)
    {
        lock (lines)
        {
            if (text != null)
            {
                lines.Add(new LogLine(level, text));
            }
        }
    }
}
