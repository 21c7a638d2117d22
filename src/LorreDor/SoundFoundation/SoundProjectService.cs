/*
 * Loads a project with its sound sets and banks, and caches bank documents for conversion. Open
 * reads the project, then each listed sound set in order, then opens every bank item only to check
 * that it loads, discarding the result. Any failure throws out of Open. BankServiceManager later
 * opens banks again on demand and keeps them by path.
 */
using BraraTia.SoundFoundation.Documents;
using BraraTia.ToolDevelopmentKit;

namespace BraraTia.SoundFoundation.Projects;

/// <summary>
/// Holds the type names that each document's Type attribute must match, and the extensions of
/// source and generated files.
/// </summary>
public class SoundIntermediateOutputTraits
{
    public string SoundProjectDocumentTypeName { get; set; }

    public string SoundSetDocumentTypeName { get; set; }

    public string BankDocumentTypeName { get; set; }

    public string SoundProjectFileExtension { get; set; }

    public string SoundSetFileExtension { get; set; }

    public string BankFileExtension { get; set; }

    public string TextSequenceSoundFileExtension { get; set; }

    public string BankIncludeFileExtension { get; set; }

    public string SoundIDCppHeaderFileExtension { get; set; }
}

public class SoundProjectService
{
    public SoundProjectService(DocumentService documentService, SoundIntermediateOutputTraits traits)
    {
        Ensure.Argument.NotNull(documentService);
        Ensure.Argument.NotNull(traits);
        this.documentService = documentService;
        this.traits = traits;
    }

    public SoundProjectDocument ProjectDocument { get; private set; }

    public List<SoundSetDocument> SoundSetDocuments { get; } = new();

    public void Open(string filePath)
    {
        ProjectDocument = this.documentService.Open<SoundProjectDocument>(filePath, this.traits.SoundProjectDocumentTypeName);
        foreach (var soundSetFilePath in ProjectDocument.SoundSetFilePaths)
        {
            SoundSetDocuments.Add(this.documentService.Open<SoundSetDocument>(soundSetFilePath, this.traits.SoundSetDocumentTypeName));
        }

        // Banks are checked here so that a broken bank fails at load time rather than during
        // conversion.
        foreach (var bank in SoundSetDocuments.SelectMany(soundSet => soundSet.Items).OfType<SoundSetBank>())
        {
            this.documentService.Open<BankDocument>(bank.FilePath, this.traits.BankDocumentTypeName);
        }
    }

    public void Close()
    {
        // Close drops the project and all sound sets.
        ProjectDocument = null;
        SoundSetDocuments.Clear();
    }

    private readonly DocumentService documentService;
    private readonly SoundIntermediateOutputTraits traits;
}

public class BankServiceManager
{
    public BankServiceManager(DocumentService documentService, SoundIntermediateOutputTraits traits)
    {
        Ensure.Argument.NotNull(documentService);
        Ensure.Argument.NotNull(traits);
        this.documentService = documentService;
        this.traits = traits;
    }

    public BankDocument Open(string filePath)
    {
        // The lock lets parallel item conversions share one cache; the key is the path string
        // exactly as given.
        lock (this.documents)
        {
            if (!this.documents.TryGetValue(filePath, out var document))
            {
                // A failed open throws before anything is cached, so the next call tries again.
                document = this.documentService.Open<BankDocument>(filePath, this.traits.BankDocumentTypeName);
                this.documents.Add(filePath, document);
            }

            return document;
        }
    }

    private readonly DocumentService documentService;
    private readonly SoundIntermediateOutputTraits traits;
    private readonly Dictionary<string, BankDocument> documents = new();
}
