using System.IO;

namespace Quamera;

/// <summary>WAV с заголовком нужен целиком - аудио копим в памяти и шлём одним куском.</summary>
public static class WavWriter
{
    /// <summary>
    /// Writes a 44-byte header for 16-bit mono PCM. For example, 16000 samples at 16 kHz give
    /// dataLen 32000, a RIFF size of 32036 and a byte rate of 32000.
    /// </summary>
    public static byte[] Wav(short[] samples, int sampleRate)
    {
        var dataLen = samples.Length * 2;
        using var stream = new MemoryStream(44 + dataLen);
        using var w = new BinaryWriter(stream);

        // The RIFF size counts everything after these first 8 bytes: the 36 bytes of header that
        // follow, plus the data.
        w.Write("RIFF"u8); w.Write(36 + dataLen);
        w.Write("WAVE"u8);

        w.Write("fmt "u8); w.Write(16);
        w.Write((short)1);                        // PCM
        w.Write((short)1);                        // mono
        w.Write(sampleRate);
        w.Write(sampleRate * 16 / 8);             // byte rate
        w.Write((short)2);                        // block align
        w.Write((short)16);                       // bits per sample

        w.Write("data"u8); w.Write(dataLen);

        foreach (var s in samples) w.Write(s);
        w.Flush();
        return stream.ToArray();
    }
}
