/*
 * Defines the document model for projects, sound sets and banks, and the factories and readers
 * that fill it from XML. Sound set children become components through a shared registry that maps
 * element names to constructors, so Initialize must run before any sound set is read. Readers take
 * names and paths from required attributes, resolve every path against the folder of the file
 * being read, and keep items in file order.
 */
using System.Xml.Linq;
using BraraTia.SoundFoundation.Documents;
using BraraTia.ToolDevelopmentKit;

namespace BraraTia.SoundFoundation.Projects;

public class SoundProjectDocument : Document
{
    public string OutputDirectoryPath { get; set; }

    /// <summary>
    /// Holds absolute paths, resolved against the project's folder.
    /// </summary>
    public List<string> SoundSetFilePaths { get; } = new();

    public List<string> PreConvertCommands { get; } = new();

    public List<string> PostConvertCommands { get; } = new();
}

public class SoundSetDocument : Document
{
    public List<Component> Items { get; } = new();
}

public class BankDocument : Document
{
    public List<Instrument> Instruments { get; } = new();
}

public class Component
{
    public string Name { get; set; }

    public string FilePath { get; set; }
}

public class StreamSound : Component;

public class WaveSound : Component;

public class SequenceSound : Component
{
    /// <summary>
    /// BankName must match the Name of a Bank item, and StartPosition must be a label in the
    /// converted sequence; conversion checks both.
    /// </summary>
    public string BankName { get; set; }

    public string StartPosition { get; set; }
}

public class SoundSetBank : Component;

public class Instrument : Component
{
    public uint ProgramNo { get; set; }
}

public class ComponentConfigurationCafe
{
    /// <summary>
    /// One shared registry is used by every factory.
    /// </summary>
    public static ComponentConfigurationCafe Instance { get; } = new();

    public Dictionary<string, Func<Component>> ComponentCreators { get; } = new();

    /// <summary>
    /// Until this runs the registry is empty and every sound set item is rejected as unknown; a
    /// Bank element becomes a SoundSetBank.
    /// </summary>
    public void Initialize()
    {
        ComponentCreators["StreamSound"] = () => new StreamSound();
        ComponentCreators["WaveSound"] = () => new WaveSound();
        ComponentCreators["SequenceSound"] = () => new SequenceSound();
        ComponentCreators["Bank"] = () => new SoundSetBank();
    }
}

public class SoundSetComponentFactoryCafe
{
    public Component Create(string elementName)
    {
        var creators = ComponentConfigurationCafe.Instance.ComponentCreators;
        // Each call builds a new component, and an unregistered element name throws
        // InvalidDataException.
        return creators.TryGetValue(elementName, out var create) ? create() : throw new InvalidDataException("unknown sound set item " + elementName);
    }
}

public class SoundProjectDocumentFactoryCafe : IDocumentFactory
{
    public string ElementName => "SoundProject";

    public Document Create() => new SoundProjectDocument();
}

public class SoundSetDocumentFactoryCafe : IDocumentFactory
{
    public string ElementName => "SoundSet";

    public Document Create() => new SoundSetDocument();
}

public class BankDocumentFactoryCafe : IDocumentFactory
{
    public string ElementName => "Bank";

    public Document Create() => new BankDocument();
}

public class SoundProjectDocumentReaderCafe : IDocumentReader
{
    public string ElementName => "SoundProject";

    public void Read(XElement element, Document document)
    {
        var project = (SoundProjectDocument)document;
        project.OutputDirectoryPath = element.GetFilePath("OutputDirectoryPath", document);
        project.SoundSetFilePaths.AddRange(element.Elements("SoundSet").Select(soundSet => soundSet.GetFilePath("FilePath", document)));
        // Command text is kept as written and is later run through the shell in the project
        // folder.
        project.PreConvertCommands.AddRange(element.Elements("PreConvertCommand").Select(command => command.Value));
        project.PostConvertCommands.AddRange(element.Elements("PostConvertCommand").Select(command => command.Value));
    }
}

public class SoundSetDocumentReaderCafe : IDocumentReader
{
    public SoundSetDocumentReaderCafe(SoundSetComponentFactoryCafe componentFactory)
    {
        Ensure.Argument.NotNull(componentFactory);
        this.componentFactory = componentFactory;
    }

    public string ElementName => "SoundSet";

    public void Read(XElement element, Document document)
    {
        // Every child element is treated as an item, so any element not in the registry fails the
        // whole read.
        foreach (var child in element.Elements())
        {
            var component = child.ReadComponent(this.componentFactory.Create(child.Name.LocalName), document);
            if (component is SequenceSound sequenceSound)
            {
                // Sequence sounds also need Bank and StartPosition attributes, or reading fails.
                sequenceSound.BankName = child.GetAttribute("Bank");
                sequenceSound.StartPosition = child.GetAttribute("StartPosition");
            }

            ((SoundSetDocument)document).Items.Add(component);
        }
    }

    private readonly SoundSetComponentFactoryCafe componentFactory;
}

public class BankDocumentReaderCafe : IDocumentReader
{
    public string ElementName => "Bank";

    public void Read(XElement element, Document document)
    {
        // Only Instrument children are read; other elements are ignored.
        foreach (var child in element.Elements("Instrument"))
        {
            var instrument = child.ReadComponent(new Instrument(), document);
            // UInt32.Parse throws on a non-numeric, negative or oversized value.
            instrument.ProgramNo = UInt32.Parse(child.GetAttribute("ProgramNo"));
            ((BankDocument)document).Instruments.Add(instrument);
        }
    }
}

public class SoundProjectDocumentWriterCafe : DocumentWriter;

public class SoundSetDocumentWriterCafe : DocumentWriter;

public class BankDocumentWriterCafe : DocumentWriter;

internal static class XElementExtensions
{
    public static string GetAttribute(this XElement element, string name)
    {
        // A missing attribute throws; an empty value is returned as it is.
        return (string)element.Attribute(name) ?? throw new InvalidDataException(element.Name + " has no " + name);
    }

    public static string GetFilePath(this XElement element, string name, Document document)
    {
        // Relative values resolve against the document's folder, so piano.wav in /work/Demo.fsst
        // gives /work/piano.wav; absolute values are kept.
        return Path.GetFullPath(element.GetAttribute(name), Path.GetDirectoryName(document.FilePath));
    }

    public static TComponent ReadComponent<TComponent>(this XElement element, TComponent component, Document document)
        where TComponent : Component
    {
        component.Name = element.GetAttribute("Name");
        component.FilePath = element.GetFilePath("FilePath", document);
        return component;
    }
}
