/*
 * Tests HoldMusic.Load on a generated stereo WAV file and on a text file with a .wav name,
 * deleting each temporary file afterwards.
 */
using NAudio.Wave;

namespace SoldeRio.Tests;

public sealed class HoldMusicTests
{
    [Fact]
    public void AStereoWavComesBackAs8KHzMono()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        try
        {
            // One second at 44.1 kHz: the left channel at 0.4, the right at 0.2.
            using (var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 2)))
            {
                for (int i = 0; i < 44100; i++)
                {
                    writer.WriteSample(0.4f);
                    writer.WriteSample(0.2f);
                }
            }

            short[] samples = HoldMusic.Load(path);

            // The 44 100 input frames make one second, which is about 8000 samples at 8 kHz; the
            // range allows up to 50 fewer.
            Assert.InRange(samples.Length, 7950, 8000);
            // The middle holds the mean of both channels.
            Assert.InRange(samples[4000], 0.29 * short.MaxValue, 0.31 * short.MaxValue);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AnUnreadableFileThrows()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        File.WriteAllText(path, "keine Musik");
        try
        {
            // The type of exception is not pinned down, so any exception passes.
            Assert.ThrowsAny<Exception>(() => HoldMusic.Load(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
