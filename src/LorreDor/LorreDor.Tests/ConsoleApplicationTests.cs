/*
 * End-to-end tests that run the built console program as a child process and check its exit code,
 * standard output and standard error. Each conversion test first copies the Demo folder into a
 * fresh temporary directory through CopyDemo, which can edit or delete one file in the copy. The
 * directory field that CopyDemo sets is then used to find the output folder and to pick written
 * paths out of the output. Files in Expected are reference outputs that converted files must match
 * byte for byte.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace BraraTia.SoundProjectConverter.Tests;

public class ConsoleApplicationTests
{
    [Theory]
    [InlineData("", "-h")]
    [InlineData("", "--help")]
    [InlineData(InvalidCommandLine, "-p", "100", "Demo.fspj")]
    [InlineData(InvalidCommandLine, "-p", "x", "Demo.fspj")]
    [InlineData(InvalidCommandLine, "-p")]
    [InlineData("project file not set", "-v")]
    public void CommandLineWithoutProjectShowsUsage(string error, params string[] args)
    {
        var result = Run(args);
        // Comparing a tuple checks the exit code and the trimmed error text in one assertion.
        Assert.Equal((1, error), (result.ExitCode, result.Error.TrimEnd()));
        // After an error, usage is printed only after a separator line; a plain help request
        // prints the banner and usage with no separator.
        Assert.StartsWith((error.Length > 0 ? "--\n" : String.Empty) + "LorreDor Ver.1.0.0\nCopyright (C) 2026 BraraTia\n\nUsage:", result.Output);
    }

    [Theory]
    [InlineData]
    [InlineData("-p", "1")]
    [InlineData("--parallel", "4")]
    public void ConvertWritesExpectedFiles(params string[] options)
    {
        var result = Run(options.Append(CopyDemo()).ToArray());
        // The default run and both parallel settings must each report all ten output files.
        Assert.Equal((0, 10), (result.ExitCode, Written(result.Output).Length));
        foreach (var file in Directory.GetFiles("Expected"))
        {
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(this.directory + "/output/" + Path.GetFileName(file)));
        }
    }

    [Fact]
    public void ConvertRewritesOnlyOutOfDateFilesUnlessReconverting()
    {
        var project = CopyDemo();
        Run(project);
        // On a second run every item is up to date, so only the archive and the ID header are
        // written again.
        Assert.Equal(new[] { "Demo.bfsar", "Demo.fsid" }, Written(Run(project).Output));
        // Touching the instrument wave makes the bank's three outputs out of date, and -c then
        // forces all ten files again.
        File.SetLastWriteTimeUtc(this.directory + "/piano.wav", DateTime.UtcNow);
        Assert.Equal(new[] { "BANK_PIANO.bfbnk", "BANK_PIANO.bfwar", "BANK_PIANO.finl", "Demo.bfsar", "Demo.fsid" }, Written(Run(project).Output));
        Assert.Equal(10, Written(Run("-c", project).Output).Length);
    }

    [Fact]
    public void ConvertCommandsRunInProjectFolder()
    {
        // The pre-convert command in the copied project becomes pwd, so the verbose output shows
        // the shell call followed by the temporary project folder as its working directory.
        var project = CopyDemo("Demo.fspj", "echo before", "pwd");
        var output = Run("-v", project).Output;
        Assert.StartsWith("loading project Demo.fspj\n/bin/sh -c pwd\n" + this.directory + "\n", output);
        Assert.EndsWith("\nafter\n", output);

        // This project was already converted above, so with both command lists skipped only the
        // archive and header paths are printed.
        output = Run("--ignore-pre-convert-commands", "--ignore-post-convert-commands", project).Output;
        Assert.Equal(this.directory + "/output/Demo.bfsar\n" + this.directory + "/output/Demo.fsid\n", output);

        var result = Run(CopyDemo("Demo.fspj", "echo before", "exit 3"));
        // A failing pre-convert command stops conversion before the output folder is created.
        Assert.Equal((1, "/bin/sh -c exit 3 failed with exit code 3\n", false), (result.ExitCode, result.Error, Directory.Exists(this.directory + "/output")));
    }

    [Theory]
    [InlineData(LoadFailed, "Demo.fspj", "", null)]
    [InlineData(LoadFailed, "Demo.fspj", "</SoundProject>", "")]
    [InlineData(LoadFailed, "Demo.fspj", "1.4.0.0", "1.3.0.0")]
    [InlineData(LoadFailed, "Demo.fsst", "<Bank", "<Group")]
    [InlineData(LoadFailed, "piano.fbnk", "FilePath", "Path")]
    [InlineData("WSD_JUMP: ", "jump.wav", "", null)]
    [InlineData("WSD_JUMP: ", "jump.wav", "fmt ", "junk")]
    [InlineData("SEQ_SONG: ", "song.mid", "MThd", "MThx")]
    [InlineData("SEQ_THEME: ", "theme.fseq", "Theme:", "Other:")]
    [InlineData("SEQ_THEME: ", "Demo.fsst", "\"BANK_PIANO\" S", "\"BANK_X\" S")]
    public void BrokenSourceIsReportedWhenSilent(string error, string fileName, string oldText, string newText)
    {
        var result = Run("-s", CopyDemo(fileName, oldText, newText));
        // With -s nothing reaches standard output, not even the written paths.
        Assert.Equal((1, String.Empty), (result.ExitCode, result.Output));
        Assert.Contains("\n" + error, "\n" + result.Error);
        Assert.Equal(error != LoadFailed, File.Exists(this.directory + "/output/STRM_BGM.bfstm"));
    }

    private static (int ExitCode, string Output, string Error) Run(params string[] args)
    {
        // Standard error is read asynchronously while standard output is drained, so neither pipe
        // can fill up and block the child.
        using var process = Process.Start(new ProcessStartInfo("dotnet", args.Prepend("LorreDor.dll")) { RedirectStandardOutput = true, RedirectStandardError = true });
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    private string CopyDemo(string fileName = "Demo.fspj", string oldText = "<", string newText = "<")
    {
        // Every call makes a new directory and replaces the field, so later assertions refer to
        // the most recent copy.
        this.directory = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles("Demo"))
        {
            File.Copy(file, this.directory + "/" + Path.GetFileName(file));
        }

        var path = this.directory + "/" + fileName;
        // Latin-1 maps each byte to one char, so untouched bytes survive the round trip; the
        // default arguments replace '<' with itself and leave the file unchanged.
        var text = File.ReadAllText(path, Encoding.Latin1);
        File.Delete(path);
        // A null newText leaves the file deleted.
        if (newText != null)
        {
            File.WriteAllText(path, text.Replace(oldText, newText), Encoding.Latin1);
        }

        return this.directory + "/Demo.fspj";
    }

    private string[] Written(string output)
    {
        // Keeps only lines that are paths under the output folder and returns their file names.
        return output.Split('\n').Where(line => line.StartsWith(this.directory + "/output/")).Select(Path.GetFileName).ToArray();
    }

    private const string InvalidCommandLine = "invalid command line parameter";
    private const string LoadFailed = "failed to load project file\n";
    private string directory;
}
