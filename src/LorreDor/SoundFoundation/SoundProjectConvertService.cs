/*
 * Converts a loaded project on a background task, in a fixed order: pre-convert commands, creation
 * of the output folder, then every sound set item converted in parallel into its own files plus
 * one archive entry. After that it builds the archive and an ID header from all entries and runs
 * the post-convert commands. Each step collects log lines in its own list, and Report sends them
 * with any exception message through the invoker as one OutputLine event; EndConvert then carries
 * overall success. Outputs are rewritten only when a source is newer, unless reconverting.
 */
using System.Text;
using BraraTia.SoundFoundation.Core.Threading;
using BraraTia.SoundFoundation.FileFormats.BraraTiaBinary;
using BraraTia.SoundFoundation.Logs;
using BraraTia.SoundFoundation.Projects;
using BraraTia.ToolDevelopmentKit;

namespace BraraTia.SoundFoundation.Conversion;

public class SoundProjectConvertService : ISoundProjectConvertService
{
    public SoundProjectConvertService(SoundProjectConversionTraits traits, DirectInvoker invoker, BankServiceManager bankServices)
    {
        Ensure.Argument.NotNull(traits);
        Ensure.Argument.NotNull(invoker);
        Ensure.Argument.NotNull(bankServices);
        this.traits = traits;
        this.invoker = invoker;
        this.bankServices = bankServices;
    }

    public event EventHandler<OutputLineEventArgs> OutputLine;

    public event EventHandler<SoundProjectConvertEventArgs> EndConvert;

    public uint ParallelConversionCountMax { get; set; }

    public bool IsPreConvertCommandsIgnored { get; set; }

    public bool IsPostConvertCommandsIgnored { get; set; }

    public void Convert(SoundProjectService projectService) => Start(projectService, false);

    public void Reconvert(SoundProjectService projectService) => Start(projectService, true);

    public void Wait() => this.task?.Wait();

    private void Start(SoundProjectService projectService, bool isReconvert)
    {
        var project = projectService.ProjectDocument;
        // Items are gathered before the task starts, so the conversion works on a fixed list in
        // sound set order.
        var items = projectService.SoundSetDocuments.SelectMany(soundSet => soundSet.Items).ToList();

        // Only the latest task is stored, so Wait covers the most recent call.
        this.task = Task.Run(() =>
        {
            var succeeded = false;
            // The outer Report turns any unexpected exception into an error line and a failed
            // result.
            Report(String.Empty, lines => succeeded = ConvertProject(project, items, isReconvert));
            this.invoker.Invoke(() => EndConvert?.Invoke(this, new SoundProjectConvertEventArgs(succeeded)));
        });
    }

    private bool ConvertProject(SoundProjectDocument project, List<Component> items, bool isReconvert)
    {
        var directory = Path.GetDirectoryName(project.FilePath);
        var entries = new byte[items.Count][];
        // Zero means no explicit limit and uses the processor count.
        var count = (int)ParallelConversionCountMax;
        var info = this.traits.BinaryFileInfo;
        // Archive and header paths share the project's base name: Demo.fspj with output folder out
        // gives out/Demo. followed by each extension.
        var outputPath = Path.Combine(project.OutputDirectoryPath, Path.GetFileNameWithoutExtension(project.FilePath) + ".");
        // IDs count only non-bank items, in order: items BGM, PIANO (a bank) and JUMP give BGM 0
        // and JUMP 1.
        var sounds = items.Where(item => item is not SoundSetBank).Select((item, id) => (item.Name, (uint)id));

        // Pre-commands run before the output folder exists, so a failing one leaves no output
        // folder.
        if (!IsPreConvertCommandsIgnored && !RunCommands(project.PreConvertCommands, directory))
        {
            return false;
        }

        Directory.CreateDirectory(project.OutputDirectoryPath);
        Parallel.For(0, items.Count, new ParallelOptions() { MaxDegreeOfParallelism = (count == 0) ? Environment.ProcessorCount : count }, index =>
        {
            // Each item reports on its own with its name as the error prefix; a failure leaves its
            // entry null but does not stop the other items.
            Report(items[index].Name + ": ", lines => entries[index] = ConvertItem(items[index], items, project.OutputDirectoryPath, isReconvert, lines));
        });

        // The archive is written only when every item succeeded, and post-commands run only after
        // the archive succeeded. Passing empty sources with reconvert set means the archive and
        // header are always rewritten.
        return !entries.Contains(null)
            && Report(String.Empty, lines => Update(new(), true, lines,
                (outputPath + this.traits.BinaryOutputTraits.SoundArchiveBinaryFileExtension, () => BinaryFileWriter.Build(info.SoundArchiveSignature, info.SoundArchiveVersion, writer =>
                {
                    // The count matches the entries written: a bank contributes two entries, any
                    // other item one.
                    writer.Write(items.Sum(item => (item is SoundSetBank) ? 2 : 1));
                    Array.ForEach(entries, writer.Write);
                })),
                (outputPath + this.traits.IntermediateOutputTraits.SoundIDCppHeaderFileExtension, () => ToDefines(sounds))))
            && (IsPostConvertCommandsIgnored || RunCommands(project.PostConvertCommands, directory));
    }

    private byte[] ConvertItem(Component item, List<Component> items, string outputDirectory, bool isReconvert, List<LogLine> lines)
    {
        var info = this.traits.BinaryFileInfo;
        var extensions = this.traits.BinaryOutputTraits;
        var outputPath = Path.Combine(outputDirectory, item.Name + ".");
        var sourcePaths = new List<string>() { item.FilePath };

        // Entry kinds: 0 sequence, 1 stream, 2 wave sound, 3 bank, 4 wave archive.
        switch (item)
        {
        case StreamSound:
            var streamPath = outputPath + extensions.StreamSoundBinaryFileExtension;
            Update(sourcePaths, isReconvert, lines, (streamPath, () => BinaryFileWriter.BuildWave(info.StreamSoundSignature, info.StreamSoundVersion, item.FilePath)));

            // A stream entry stores only the stream file's name, not its content.
            return CreateArchiveEntry(item, 1, null, writer => writer.Write(Path.GetFileName(streamPath)));

        case WaveSound:
            var waveSoundPath = outputPath + extensions.WaveSoundBinaryFileExtension;
            Update(sourcePaths, isReconvert, lines, (waveSoundPath, () => BinaryFileWriter.Build(info.WaveSoundSignature, info.WaveSoundVersion, writer =>
            {
                // The wave binary is nested as the whole body of the wave sound file, which the
                // entry then embeds.
                writer.Write(BinaryFileWriter.BuildWave(info.WaveSignature, info.WaveVersion, item.FilePath));
            })));

            return CreateArchiveEntry(item, 2, waveSoundPath);

        case SequenceSound sequenceSound:
            var sequencePath = outputPath + extensions.SequenceSoundBinaryFileExtension;
            // Sequence conversion uses external tools; a source without the text sequence
            // extension is first turned into that text form in the output folder.
            if (!IsUpToDate(sourcePaths, isReconvert, sequencePath))
            {
                var textPath = item.FilePath;
                var textExtension = this.traits.IntermediateOutputTraits.TextSequenceSoundFileExtension;
                if (!textPath.EndsWith("." + textExtension, StringComparison.OrdinalIgnoreCase))
                {
                    textPath = outputPath + textExtension;
                    this.traits.SmfConverter.Convert(item.FilePath, textPath, lines);
                }

                this.traits.SequenceSoundTextConverter.Convert(textPath, sequencePath, lines);
            }

            // The bank and label checks run even when the binary is up to date, so a renamed bank
            // or label fails every run.
            if (!items.Any(bank => bank is SoundSetBank && bank.Name == sequenceSound.BankName))
            {
                throw new InvalidDataException("bank " + sequenceSound.BankName + " not found");
            }

            // Labels are read from the binary just converted or already present, and the matching
            // offset goes into the entry.
            if (!this.traits.SequenceSoundBinaryReader.ReadLabels(sequencePath).TryGetValue(sequenceSound.StartPosition, out var startOffset))
            {
                throw new InvalidDataException("label " + sequenceSound.StartPosition + " not found");
            }

            return CreateArchiveEntry(item, 0, sequencePath, writer =>
            {
                writer.Write(sequenceSound.BankName);
                writer.Write(startOffset);
            });

        // Bank items reach here; BankServiceManager caches each bank document, so it is parsed
        // once across parallel items.
        default:
            var instruments = this.bankServices.Open(item.FilePath).Instruments;
            var bankPath = outputPath + extensions.BankBinaryFileExtension;
            var waveArchivePath = outputPath + extensions.WaveArchiveBinaryFileExtension;
            var includePath = outputPath + this.traits.IntermediateOutputTraits.BankIncludeFileExtension;

            // Instrument waves count as sources too, so touching one rewrites the bank, wave
            // archive and include file together.
            sourcePaths.AddRange(instruments.Select(instrument => instrument.FilePath));
            Update(sourcePaths, isReconvert, lines,
                (bankPath, () => BinaryFileWriter.Build(info.BankSignature, info.BankVersion, writer =>
                {
                    writer.Write(instruments.Count);
                    for (var index = 0; index < instruments.Count; index++)
                    {
                        // Each record pairs a program number with the instrument's index in the
                        // wave archive.
                        writer.Write(instruments[index].ProgramNo);
                        writer.Write(index);
                    }
                })),
                (waveArchivePath, () => BinaryFileWriter.Build(info.WaveArchiveSignature, info.WaveArchiveVersion, writer =>
                {
                    writer.Write(instruments.Count);
                    instruments.ForEach(instrument => writer.WriteBlock(BinaryFileWriter.BuildWave(info.WaveSignature, info.WaveVersion, instrument.FilePath)));
                })),
                (includePath, () => ToDefines(instruments.Select(instrument => (instrument.Name, instrument.ProgramNo)))));

            return CreateArchiveEntry(item, 3, bankPath).Concat(CreateArchiveEntry(item, 4, waveArchivePath)).ToArray();
        }
    }

    private static byte[] ToDefines(IEnumerable<(string Name, uint Value)> defines)
    {
        // For example, (SE_JUMP, 1) gives the line "#define SE_JUMP 1"; no items give an empty
        // file.
        return Encoding.UTF8.GetBytes(String.Concat(defines.Select(define => "#define " + define.Name + " " + define.Value + "\n")));
    }

    private static byte[] CreateArchiveEntry(Component item, byte kind, string filePath, Action<BinaryWriter> writeEntry = null)
    {
        return BinaryFileWriter.ToBytes(writer =>
        {
            // Layout: length-prefixed name, kind byte, optional extra fields, then the file's
            // bytes as a length-prefixed block when a path is given.
            writer.Write(item.Name);
            writer.Write(kind);
            writeEntry?.Invoke(writer);
            if (filePath != null)
            {
                writer.WriteBlock(File.ReadAllBytes(filePath));
            }
        });
    }

    private static bool IsUpToDate(List<string> sourcePaths, bool isReconvert, params string[] outputPaths)
    {
        // A missing source throws even when reconverting.
        foreach (var sourcePath in sourcePaths.Where(path => !File.Exists(path)))
        {
            throw new FileNotFoundException(sourcePath + " not found");
        }

        // Outputs are up to date only if every output is strictly newer than every source; a
        // missing output reads as the earliest possible time, so it is never up to date.
        return !isReconvert && outputPaths.All(path => sourcePaths.All(sourcePath => File.GetLastWriteTimeUtc(sourcePath) < File.GetLastWriteTimeUtc(path)));
    }

    private static void Update(List<string> sourcePaths, bool isReconvert, List<LogLine> lines, params (string FilePath, Func<byte[]> Build)[] files)
    {
        // Files in one group are written together or not at all; each is built only when needed
        // and logged after writing.
        if (!IsUpToDate(sourcePaths, isReconvert, files.Select(file => file.FilePath).ToArray()))
        {
            foreach (var file in files)
            {
                File.WriteAllBytes(file.FilePath, file.Build());
                lines.Add(new LogLine(OutputLevel.Message, file.FilePath));
            }
        }
    }

    private bool RunCommands(List<string> commands, string directory)
    {
        // All stops at the first failing command, and each command's output is reported as a
        // separate batch.
        return commands.All(command => Report(String.Empty, lines => CommandRunner.Run("/bin/sh", new[] { "-c", command }, directory, lines)));
    }

    private bool Report(string errorPrefix, Action<List<LogLine>> action)
    {
        var lines = new List<LogLine>();
        try
        {
            action(lines);
            return true;
        }
        catch (Exception e)
        {
            // The error line follows whatever the action logged before it failed.
            lines.Add(new LogLine(OutputLevel.Error, errorPrefix + e.Message));
            return false;
        }
        finally
        {
            // Lines are sent even after a failure, but an empty list raises no event.
            if (lines.Count > 0)
            {
                this.invoker.Invoke(() => OutputLine?.Invoke(this, new OutputLineEventArgs(lines)));
            }
        }
    }

    private readonly SoundProjectConversionTraits traits;
    private readonly DirectInvoker invoker;
    private readonly BankServiceManager bankServices;
    private Task task;
}
