/*
 * Reads a whole RIFF WAVE file, indexing each chunk by its four-character id (a later duplicate
 * replaces an earlier one), and accepts only PCM files with a data chunk.
 */
using System.Text;

namespace BraraTia.SoundFoundation.Core.IO;

public record WaveFile(uint SampleRate, ushort ChannelCount, ushort BitsPerSample, byte[] Samples);

public static class WaveFileReader
{
    public static WaveFile Read(string filePath)
    {
        using var reader = new BinaryReader(File.OpenRead(filePath));
        var header = Encoding.ASCII.GetString(reader.ReadBytes(12));
        var chunks = new Dictionary<string, byte[]>();

        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var chunkId = Encoding.ASCII.GetString(reader.ReadBytes(4));
            chunks[chunkId] = reader.ReadBytes(reader.ReadInt32());
            // RIFF pads odd-sized chunks with one byte; skip it to reach the next header.
            reader.ReadBytes(chunks[chunkId].Length & 1);
        }

        if (!header.StartsWith("RIFF") || !header.EndsWith("WAVE") || !chunks.TryGetValue("fmt ", out var format) || BitConverter.ToUInt16(format) != 1 || !chunks.TryGetValue("data", out var samples))
        {
            throw new InvalidDataException(filePath + " is not a PCM RIFF WAVE file");
        }

        // fmt offsets: channels 2, sample rate 4, bits per sample 14.
        return new WaveFile(BitConverter.ToUInt32(format, 4), BitConverter.ToUInt16(format, 2), BitConverter.ToUInt16(format, 14), samples);
    }
}
