/*
 * Opens an XML file as a typed document: the root element name selects a registered factory and
 * reader, and the Type attribute must match the requested type name. The traits are plain lists
 * that the caller fills before opening.
 */
using System.Xml.Linq;
using BraraTia.ToolDevelopmentKit;

namespace BraraTia.SoundFoundation.Documents;

public class Document
{
    public string TypeName { get; set; }

    public string FilePath { get; set; }
}

public interface IDocumentFactory
{
    string ElementName { get; }

    Document Create();
}

public interface IDocumentReader
{
    string ElementName { get; }

    void Read(XElement element, Document document);
}

public class DocumentWriter
{
    public string ProductName { get; set; }

    public string ProductVersion { get; set; }
}

public interface IDocumentServiceTraits
{
    List<IDocumentFactory> DocumentFactorys { get; }

    List<IDocumentReader> DocumentReaders { get; }

    List<DocumentWriter> DocumentWriters { get; }
}

public class DocumentServiceTraits : IDocumentServiceTraits
{
    public List<IDocumentFactory> DocumentFactorys { get; } = new();

    public List<IDocumentReader> DocumentReaders { get; } = new();

    public List<DocumentWriter> DocumentWriters { get; } = new();
}

public class DocumentService
{
    public DocumentService(IDocumentServiceTraits traits)
    {
        Ensure.Argument.NotNull(traits);
        this.traits = traits;
    }

    public TDocument Open<TDocument>(string filePath, string typeName)
        where TDocument : Document
    {
        var element = XDocument.Load(filePath).Root;
        // Find takes the first registration with a matching name, so earlier entries win.
        var factory = this.traits.DocumentFactorys.Find(item => item.ElementName == element.Name.LocalName);
        var reader = this.traits.DocumentReaders.Find(item => item.ElementName == element.Name.LocalName);

        // A wrong root name, a factory making another document type, a missing reader or a
        // different Type attribute all give the same error.
        if (factory?.Create() is not TDocument document || reader == null || (string)element.Attribute("Type") != typeName)
        {
            throw new InvalidDataException(filePath + " is not a " + typeName);
        }

        // The full path is set before Read because readers resolve relative paths against its
        // folder.
        document.TypeName = typeName;
        document.FilePath = Path.GetFullPath(filePath);
        reader.Read(element, document);
        return document;
    }

    private readonly IDocumentServiceTraits traits;
}
