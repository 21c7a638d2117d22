/*
 * Command-line front end that converts one sound project: it parses the arguments into a Settings
 * object, opens the project file, runs Convert or Reconvert and reports whether the conversion
 * succeeded. The constructor builds all services once, and the project service, bank services and
 * conversion traits all share one SoundIntermediateOutputTraits instance that fixes document type
 * names and file extensions. Run copies the parsed options onto the conversion service, starts the
 * conversion, blocks in Wait and always closes the project afterwards. Conversion output reaches
 * the console through the OutputLine event, filtered by the silent and verbose flags, while the
 * EndConvert event stores the result that Run returns.
 */
using System;
using System.IO;
using System.Reflection;
using BraraTia.SoundProjectConverter.Resources;
using BraraTia.ToolDevelopmentKit;
using BraraTia.SoundFoundation.Logs;
using BraraTia.SoundFoundation.Core.Reflection;
using BraraTia.SoundFoundation.Core.IO;
using BraraTia.SoundFoundation.Documents;
using BraraTia.SoundFoundation.FileFormats.BraraTiaBinary;
using BraraTia.SoundFoundation.Projects;
using BraraTia.SoundFoundation.Conversion;
using BraraTia.SoundFoundation.Conversion.BraraTiaBinary;
using BraraTia.SoundFoundation.Core.Threading;


namespace BraraTia.SoundProjectConverter
{
    /// <summary>
    /// Holds one run's state: the services built in the constructor, the parsed settings, and the
    /// success flag written by the EndConvert handler. Each Run call adds another EndConvert
    /// handler without removing earlier ones.
    /// </summary>
    public class ConsoleApplication
    {
        /// <summary>
        /// Builds the services in dependency order: the document service first, then the project
        /// and bank services that take it, then the convert service that takes the bank services.
        /// </summary>
        public ConsoleApplication()
        {
            // 起動時に 1 回実行
            ComponentConfigurationCafe.Instance.Initialize();

            var intermediateOutputTraits = CreateIntermediateOutputTraits();

            documentService = new DocumentService(CreateDocumentServiceTraits());
            projectService = new SoundProjectService(documentService, intermediateOutputTraits);
            bankServices = new BankServiceManager(documentService, intermediateOutputTraits);

            // Binary output traits are passed as null, so CreateConversionTraits falls back to
            // CreateBinaryOutputTraits, while the intermediate traits are the shared instance
            // created above.
            convertService = new SoundProjectConvertService(
                CreateConversionTraits(intermediateOutputTraits, null),
                new DirectInvoker(),
                bankServices
            );
            // Subscribing before any conversion starts routes every output line through
            // OnOutputLine; that handler reads settings, which Run assigns before a conversion can
            // begin.
            convertService.OutputLine += OnOutputLine;
        }

        /// <summary>
        /// Returns true only when the arguments parse, a project path is given, the project opens
        /// and no EndConvert reports failure; showing help also returns false, which Main turns
        /// into exit code 1.
        /// </summary>
        public bool Run(string[] args)
        {
            try
            {
                // Any exception from parsing, such as non-numeric -p text or a count above 99,
                // lands in the catch below.
                settings = ParseArguments(args);
            }
            catch
            {
                // WriteErrorLine and Console are used directly here because settings is still
                // unassigned and WriteLine would dereference it.
                WriteErrorLine(MessageResource.Message_InvalidCommandLineParameter);
                Console.WriteLine("--");
                WriteUsage();
                return false;
            }

            if (settings.DoesShowHelp)
            {
                WriteUsage();
                return false;
            }

            // An empty path means neither a plain argument nor any flag option's value supplied
            // one.
            if (settings.FilePath.Length == 0)
            {
                WriteErrorLine(MessageResource.Message_ProjectFileNotSet);
                Console.WriteLine("--");
                WriteUsage();
                return false;
            }

            // Passing true marks this as verbose text, so the loading message appears only with -v
            // and without -s, and it shows only the file name, not the full path.
            WriteLine(String.Format(MessageResource.Message_LoadingProject, Path.GetFileName(settings.FilePath)), true);

            try
            {
                try
                {
                    projectService.Open(settings.FilePath);
                }
                catch (Exception e)
                {
                    // Both the message and the full exception text go to standard error; the outer
                    // finally still calls Close after this return.
                    WriteErrorLine(MessageResource.Message_FailedToLoadProjectFile);
                    WriteErrorLine(e.ToString());
                    return false;
                }

                // Options are copied onto the service before Convert or Reconvert starts, so they
                // apply to this whole conversion.
                convertService.ParallelConversionCountMax = settings.ParallelConversionCountMax;
                convertService.IsPreConvertCommandsIgnored = settings.IsPreConvertCommandsIgnored;
                convertService.IsPostConvertCommandsIgnored = settings.IsPostConvertCommandsIgnored;

                // succeeded starts as true, so Run reports success unless this handler receives
                // false.
                convertService.EndConvert += (sender, e) =>
                {
                    SetConversionResult(e.Succeeded);
                };

                // -c selects Reconvert, which the usage text describes as converting all files;
                // otherwise Convert runs.
                if (settings.IsReconvert)
                {
                    convertService.Reconvert(projectService);
                }
                else
                {
                    convertService.Convert(projectService);
                }

                // Wait blocks until the conversion ends, so the result returned below is final and
                // Close in the finally block does not run before conversion finishes with the
                // project.
                convertService.Wait();
            }
            finally
            {
                // Runs on every exit from the outer try, including the early return after a failed
                // Open and any exception from the conversion calls.
                projectService.Close();
            }

            return this.succeeded;
        }

        private void SetConversionResult(bool succeeded)
        {
            this.succeeded = succeeded;
        }

        /// <summary>
        /// Options read from the command line; the constructor sets every flag to false and the
        /// parallel count to 0, and the path starts as an empty string.
        /// </summary>
        private class Settings
        {
            private string filePath = String.Empty;
            private uint parallelConversionCountMax;

            public Settings()
            {
                IsReconvert                 = false;
                this.parallelConversionCountMax = 0;
                IsSilent                    = false;
                IsVerbose                   = false;
                DoesShowHelp                = false;
                IsPreConvertCommandsIgnored = false;
                IsPostConvertCommandsIgnored= false;
            }

            public string FilePath
            {
                get
                {
                    return this.filePath;
                }

                set
                {
                    // A null path is rejected here; an empty path is allowed and is checked later
                    // in Run.
                    Ensure.Argument.NotNull(value);
                    this.filePath = value;
                }
            }

            public bool IsReconvert { get; set; }

            public uint ParallelConversionCountMax
            {
                get
                {
                    return this.parallelConversionCountMax;
                }

                set
                {
                    // Counts above 99 throw; during parsing that exception becomes the
                    // invalid-parameter message in Run. For example -p 100 fails, while -p 8 is
                    // stored as 8.
                    if (value < 0 || 99 < value)
                    {
                        throw new ArgumentOutOfRangeException("value");
                    }

                    this.parallelConversionCountMax = value;
                }
            }

            public bool IsSilent { get; set; }

            public bool IsVerbose { get; set; }

            public bool DoesShowHelp { get; set; }

            public bool IsPreConvertCommandsIgnored { get; set; }

            public bool IsPostConvertCommandsIgnored { get; set; }
        }

        /// <summary>
        /// Reads the plain value as the project path, then applies each option in a fixed order;
        /// because long forms are checked after short ones, giving both -p 4 and --parallel 8
        /// leaves the count at 8.
        /// </summary>
        private Settings ParseArguments(string[] args)
        {
            Ensure.Argument.NotNull(args);
            
            var parser = new CommandLineParser();
            parser.ParseArguments(args);

            var settings = new Settings();
            
            settings.FilePath = parser.GetValue();
            // For each flag option, if no path is set yet, the value the parser attached to that
            // flag becomes the project path; the first such option in this order wins, since later
            // checks see a non-empty path.
            if (parser.ContainsOption("c"))
            {
                settings.IsReconvert = true;
                if (settings.FilePath == null || settings.FilePath == String.Empty)
                {
                    settings.FilePath = parser.GetOptionValue("c");
                }
            }
            // -p takes no part in that fallback, because its value is the parallel count;
            // UInt32.Parse throws on missing, negative or non-numeric text.
            if (parser.ContainsOption("p"))
            {
                settings.ParallelConversionCountMax = UInt32.Parse(parser.GetOptionValue("p"));
            }
            if (parser.ContainsOption("parallel"))
            {
                settings.ParallelConversionCountMax = UInt32.Parse(parser.GetOptionValue("parallel"));
            }
            if (parser.ContainsOption("s"))
            {
                settings.IsSilent = true;
                if (settings.FilePath == null || settings.FilePath == String.Empty)
                {
                    settings.FilePath = parser.GetOptionValue("s");
                }
            }
            if (parser.ContainsOption("silent"))
            {
                settings.IsSilent = true;
                if (settings.FilePath == null || settings.FilePath == String.Empty)
                {
                    settings.FilePath = parser.GetOptionValue("silent");
                }
            }
            if (parser.ContainsOption("v"))
            {
                settings.IsVerbose = true;
                if (settings.FilePath == null || settings.FilePath == String.Empty)
                {
                    settings.FilePath = parser.GetOptionValue("v");
                }
            }
            if (parser.ContainsOption("verbose"))
            {
                settings.IsVerbose = true;
                if (settings.FilePath == null || settings.FilePath == String.Empty)
                {
                    settings.FilePath = parser.GetOptionValue("verbose");
                }
            }
            if (parser.ContainsOption("h"))
            {
                settings.DoesShowHelp = true;
                if (settings.FilePath == null || settings.FilePath == String.Empty)
                {
                    settings.FilePath = parser.GetOptionValue("h");
                }
            }
            if (parser.ContainsOption("help"))
            {
                settings.DoesShowHelp = true;
                if (settings.FilePath == null || settings.FilePath == String.Empty)
                {
                    settings.FilePath = parser.GetOptionValue("help");
                }
            }
            if (parser.ContainsOption("ignore-pre-convert-commands"))
            {
                settings.IsPreConvertCommandsIgnored = true;
                if (settings.FilePath == null || settings.FilePath == String.Empty)
                {
                    settings.FilePath = parser.GetOptionValue("ignore-pre-convert-commands");
                }
            }
            if (parser.ContainsOption("ignore-post-convert-commands"))
            {
                settings.IsPostConvertCommandsIgnored = true;
                if (settings.FilePath == null || settings.FilePath == String.Empty)
                {
                    settings.FilePath = parser.GetOptionValue("ignore-post-convert-commands");
                }
            }

            return settings;
        }

        /// <summary>
        /// Document type names and file extensions for the text documents; the constructor creates
        /// one instance and shares it among the project service, bank services and conversion
        /// traits, so they agree on names.
        /// </summary>
        private SoundIntermediateOutputTraits CreateIntermediateOutputTraits()
        {
            var result = new SoundIntermediateOutputTraits();

            // テキストファイル

            result.SoundProjectDocumentTypeName     = "LORVELIN SoundProject Document 1.4.0.0";
            result.SoundSetDocumentTypeName         = "LORVELIN SoundSet Document 1.3.0.0";
            result.BankDocumentTypeName             = "LORVELIN Bank Document 1.0.0.0";

            result.SoundProjectFileExtension        = "fspj";
            result.SoundSetFileExtension            = "fsst";
            result.BankFileExtension                = "fbnk";
            result.TextSequenceSoundFileExtension   = "fseq";
            result.BankIncludeFileExtension         = "finl";
            result.SoundIDCppHeaderFileExtension    = "fsid";

            return result;
        }

        /// <summary>
        /// Extensions for the binary outputs; called only from CreateConversionTraits when no
        /// binary traits are passed in, which the constructor's null argument always triggers.
        /// </summary>
        private SoundBinaryOutputTraits CreateBinaryOutputTraits()
        {
            var binary = new SoundBinaryOutputTraits();
            
            // バイナリファイル
            binary.BankBinaryFileExtension = "bfbnk";
            binary.SequenceSoundBinaryFileExtension = "bfseq";
            binary.SoundArchiveBinaryFileExtension = "bfsar";
            binary.StreamSoundBinaryFileExtension = "bfstm";
            binary.StreamSoundPrefetchBinaryFileExtension = "bfstp";
            binary.WaveArchiveBinaryFileExtension = "bfwar";
            binary.WaveBinaryFileExtension = "bfwav";
            binary.WaveSoundBinaryFileExtension = "bfwsd";
            binary.GroupBinaryFileExtension = "bfgrp";

            return binary;
        }

        /// <summary>
        /// Assembles the conversion settings: converter executables, intermediate and binary output
        /// traits, binary signatures and versions, and a sequence binary reader.
        /// </summary>
        private SoundProjectConversionTraits CreateConversionTraits(
            SoundIntermediateOutputTraits intermediateOutputTraits,
            SoundBinaryOutputTraits binaryOutputTraits
        )
        {
            // Converter paths are built from the entry assembly's folder, so a tool run from
            // folder X looks for X\LORVELIN_SequenceConverter.exe and X\LORVELIN_SmfConverter.exe.
            var directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var sequenceSoundTextConverter = new SequenceSoundTextConverter(Path.Combine(directory, "LORVELIN_SequenceConverter.exe"));
            var smfConverter = new SmfConverter(Path.Combine(directory, "LORVELIN_SmfConverter.exe"));

            var result = new SoundProjectConversionTraits(false);

            // A null argument falls back to a freshly created traits object; the constructor
            // passes the shared intermediate traits, so only the binary fallback is used there.
            result.IntermediateOutputTraits = (intermediateOutputTraits != null) ? intermediateOutputTraits : CreateIntermediateOutputTraits();
            result.BinaryOutputTraits = (binaryOutputTraits != null) ? binaryOutputTraits : CreateBinaryOutputTraits();

            result.BinaryFileInfo = new BinaryFileInfo()
            {
                BankSignature = "FBNK",
                GroupSignature = "FGRP",
                SequenceSoundSignature = "FSEQ",
                SoundArchiveSignature = "FSAR",
                StreamSoundSignature = "FSTM",
                StreamSoundPrefetchSignature = "FSTP",
                WaveArchiveSignature = "FWAR",
                WaveSignature = "FWAV",
                WaveSoundSignature = "FWSD",
                BankVersion = new BinaryVersion(0, 1, 0, 0),
                GroupVersion = new BinaryVersion(0, 1, 0, 0),
                SequenceSoundVersion = new BinaryVersion(0, 1, 0, 0),
                SoundArchiveVersion = new BinaryVersion(0, 2, 2, 0),
                StreamSoundVersion = new BinaryVersion(0, 4, 0, 0),
                StreamSoundPrefetchVersion = new BinaryVersion(0, 2, 1, 0),
                WaveArchiveVersion = new BinaryVersion(0, 1, 0, 0),
                WaveVersion = new BinaryVersion(0, 1, 2, 0),
                WaveSoundVersion = new BinaryVersion(0, 1, 1, 0)
            };

            // Both each converter's path and the converter object are stored, so the traits hold
            // the same executable by path and by object.
            result.SequenceSoundTextConverterPath = sequenceSoundTextConverter.ConverterExePath;
            result.SmfConverterPath = smfConverter.ConverterExePath;

            result.SequenceSoundTextConverter = sequenceSoundTextConverter;
            result.SmfConverter = smfConverter;
            result.SequenceSoundBinaryReader = new SequenceSoundBinaryReader();

            return result;
        }

        private IDocumentServiceTraits CreateDocumentServiceTraits()
        {
            var productName = AssemblyEx.GetTitle(Assembly.GetEntryAssembly());
            var productVersion = Assembly.GetEntryAssembly().GetName().Version.ToString(3);
            var result = new DocumentServiceTraits();

            result.DocumentFactorys.Add(new SoundProjectDocumentFactoryCafe());
            result.DocumentFactorys.Add(new SoundSetDocumentFactoryCafe());
            result.DocumentFactorys.Add(new BankDocumentFactoryCafe());

            result.DocumentReaders.Add(new SoundProjectDocumentReaderCafe());
            result.DocumentReaders.Add(new SoundSetDocumentReaderCafe(new SoundSetComponentFactoryCafe()));
            result.DocumentReaders.Add(new BankDocumentReaderCafe());

            result.DocumentWriters.Add(new SoundProjectDocumentWriterCafe()
            {
                ProductName = productName,
                ProductVersion = productVersion
            });
            result.DocumentWriters.Add(new SoundSetDocumentWriterCafe()
            {
                ProductName = productName,
                ProductVersion = productVersion
            });
            result.DocumentWriters.Add(new BankDocumentWriterCafe()
            {
                ProductName = productName,
                ProductVersion = productVersion
            });

            return result;
        }

        /// <summary>
        /// Plain output, shown unless -s is set.
        /// </summary>
        private void WriteLine(string text)
        {
            WriteLine(text, false);
        }

        /// <summary>
        /// Silent is checked first and overrides verbose, so -s -v prints nothing here, while
        /// verbose-only text also needs -v; settings must already be assigned.
        /// </summary>
        private void WriteLine(string text, bool isVerboseText)
        {
            if (settings.IsSilent)
            {
                return;
            }

            if (isVerboseText && !settings.IsVerbose)
            {
                return;
            }

            Console.WriteLine(text);
        }

        /// <summary>
        /// Errors always go to standard error, regardless of -s.
        /// </summary>
        private void WriteErrorLine(string text)
        {
            Console.Error.WriteLine(text);
        }

        /// <summary>
        /// Writes to the console directly, ignoring -s, so the version header and usage always
        /// appear.
        /// </summary>
        private void WriteUsage()
        {
            var productName = AssemblyEx.GetTitle(Assembly.GetEntryAssembly());
            var productVersion = Assembly.GetEntryAssembly().GetName().Version.ToString(3);
            var productCopyright = AssemblyEx.GetCopyright(Assembly.GetEntryAssembly());

            Console.WriteLine(productName + " Ver." + productVersion);
            Console.WriteLine(productCopyright);
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("  " + productName + " [options] <file_name>");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  -c                                    : convert all files");
            Console.WriteLine("  -p, --parallel <conversion_count_max> : max parallel conversion count");
            Console.WriteLine("  -s, --silent                          : don't echo commands");
            Console.WriteLine("  -v, --verbose                         : explain what is being done");
            Console.WriteLine("  -h, --help                            : display this help and exit");
            Console.WriteLine("      --ignore-pre-convert-commands     : ignore pre-convert-commands");
            Console.WriteLine("      --ignore-post-convert-commands    : ignore post-convert-commands");
        }

        /// <summary>
        /// Maps each output level: errors go to standard error, messages and warnings to normal
        /// output unless silent, operation commands only with -v and without -s; any other level is
        /// dropped.
        /// </summary>
        private void OnOutputLine(object sender, OutputLineEventArgs e)
        {
            foreach (var outputLine in e.Lines)
            {
                switch (outputLine.Level)
                {
                case OutputLevel.Error:
                    WriteErrorLine(outputLine.Text);
                    break;
                case OutputLevel.Message:
                case OutputLevel.Warning:
                    WriteLine(outputLine.Text);
                    break;
                case OutputLevel.OperationCommand:
                    WriteLine(outputLine.Text, true);
                    break;
                }
            }
        }

        private DocumentService documentService;
        private SoundProjectService projectService;
        private BankServiceManager bankServices;
        /// <summary>
        /// ParallelConversionCountMax, the ignore flags and the conversion events are all set
        /// through this interface.
        /// </summary>
        private ISoundProjectConvertService convertService;
        /// <summary>
        /// Null until Run parses the arguments; WriteLine and OnOutputLine depend on it being set.
        /// </summary>
        private Settings settings;

        /// <summary>
        /// Stays true unless EndConvert reports a failed conversion.
        /// </summary>
        private bool succeeded = true;
    }
}
