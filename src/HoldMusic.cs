using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SoldeRio;

internal static class HoldMusic
{
    private const int SampleRate = 8000;

    /// <summary>
    /// Reads a .wav or .mp3 file as 8 kHz mono 16-bit samples, the mixer's format. A file that
    /// cannot be read throws.
    /// </summary>
    public static short[] Load(string path)
    {
        using WaveStream reader = Open(path);
        ISampleProvider source = reader.ToSampleProvider();
        if (source.WaveFormat.SampleRate != SampleRate)
        {
            source = new WdlResamplingSampleProvider(source, SampleRate);
        }

        // Channels are averaged into one, then scaled to 16 bit with clipping.
        int channels = source.WaveFormat.Channels;
        var samples = new List<short>();
        var buffer = new float[SampleRate * channels];
        int read;
        while ((read = source.Read(buffer)) > 0)
        {
            for (int frame = 0; frame + channels <= read; frame += channels)
            {
                float sum = 0;
                for (int channel = 0; channel < channels; channel++)
                {
                    sum += buffer[frame + channel];
                }

                samples.Add((short)Math.Clamp(sum / channels * short.MaxValue, short.MinValue, short.MaxValue));
            }
        }

        return samples.ToArray();
    }

    private static WaveStream Open(string path)
    {
        if (!Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            return new WaveFileReader(path);
        }

#if WINDOWS
        // Decoded by the Windows ACM MP3 codec of the full NAudio package.
        return new Mp3FileReader(path);
#else
        // NAudio.Core alone has no MP3 frame decoder.
        throw new NotSupportedException("MP3-Dateien können nur unter Windows gelesen werden.");
#endif
    }
}
