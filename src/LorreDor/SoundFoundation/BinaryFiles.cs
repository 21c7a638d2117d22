/*
 * Builds the binary output formats in memory: a common 16-byte header around a body that a
 * callback writes, wave bodies filled from a decoded wave file, and length-prefixed blocks.
 * BinaryFileInfo holds the signature and version used for each format. SequenceSoundBinaryReader
 * reads back the label table of a sequence binary written by an external converter.
 */
using System.Text;
using BraraTia.SoundFoundation.Core.IO;

namespace BraraTia.SoundFoundation.FileFormats.BraraTiaBinary;

public record BinaryVersion(byte Major, byte Minor, byte Micro, byte Release)
{
    public uint Value => (uint)(Major << 24 | Minor << 16 | Micro << 8 | Release);
}

public class BinaryFileInfo
{
    public string BankSignature { get; set; }

    public string GroupSignature { get; set; }

    public string SequenceSoundSignature { get; set; }

    public string SoundArchiveSignature { get; set; }

    public string StreamSoundSignature { get; set; }

    public string StreamSoundPrefetchSignature { get; set; }

    public string WaveArchiveSignature { get; set; }

    public string WaveSignature { get; set; }

    public string WaveSoundSignature { get; set; }

    public BinaryVersion BankVersion { get; set; }

    public BinaryVersion GroupVersion { get; set; }

    public BinaryVersion SequenceSoundVersion { get; set; }

    public BinaryVersion SoundArchiveVersion { get; set; }

    public BinaryVersion StreamSoundVersion { get; set; }

    public BinaryVersion StreamSoundPrefetchVersion { get; set; }

    public BinaryVersion WaveArchiveVersion { get; set; }

    public BinaryVersion WaveVersion { get; set; }

    public BinaryVersion WaveSoundVersion { get; set; }
}

public static class BinaryFileWriter
{
    public static byte[] Build(string signature, BinaryVersion version, Action<BinaryWriter> writeBody)
    {
        // The body is built first so that its length is known for the size field.
        var body = ToBytes(writeBody);
        return ToBytes(writer =>
        {
            // Header order: signature, byte-order mark, header size, version, total size; with a
            // four-character signature these take exactly 16 bytes.
            writer.Write(Encoding.ASCII.GetBytes(signature));
            writer.Write((ushort)0xFEFF);
            writer.Write((ushort)16);
            writer.Write(version.Value);
            writer.Write(16 + body.Length);
            writer.Write(body);
        });
    }

    public static byte[] BuildWave(string signature, BinaryVersion version, string waveFilePath)
    {
        var wave = WaveFileReader.Read(waveFilePath);
        return Build(signature, version, writer =>
        {
            writer.Write(wave.SampleRate);
            writer.Write(wave.ChannelCount);
            writer.Write(wave.BitsPerSample);
            writer.WriteBlock(wave.Samples);
        });
    }

    public static byte[] ToBytes(Action<BinaryWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            write(writer);
        }

        // The writer is disposed first so all data is flushed, and ToArray still works on the
        // closed MemoryStream.
        return stream.ToArray();
    }

    public static void WriteBlock(this BinaryWriter writer, byte[] bytes)
    {
        // A 32-bit length precedes the bytes, so a reader can skip or extract the block.
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }
}

public class SequenceSoundBinaryReader
{
    public Dictionary<string, uint> ReadLabels(string filePath)
    {
        using var reader = new BinaryReader(File.OpenRead(filePath));
        var labels = new Dictionary<string, uint>();

        // Skips the 16-byte header, then reads a count and that many pairs of offset and
        // length-prefixed label; a repeated label keeps its last offset.
        reader.BaseStream.Position = 16;
        for (var count = reader.ReadUInt32(); count > 0; count--)
        {
            var offset = reader.ReadUInt32();
            labels[reader.ReadString()] = offset;
        }

        return labels;
    }
}
