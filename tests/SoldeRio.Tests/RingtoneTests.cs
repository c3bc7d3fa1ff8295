/*
 * Tests how Ringtones caches and scales its cycles, and how LoopingWaveProvider wraps around
 * between reads.
 */
using NAudio.Wave;

namespace SoldeRio.Tests;

public class RingtoneTests
{
    [Fact]
    public void CycleBytesPeakAtTheGainAndLeaveTheCachedCycleAlone()
    {
        var before = Ringtones.GetCycle("Double").ToArray();
        var bytes = Ringtones.GetCycleBytes("Double", 0.25);
        // The bytes are read as 32-bit floats, four bytes per sample.
        var samples = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
        Assert.Equal(0.25f, samples.Max(Math.Abs), 6);
        // The cycle taken before the call is unchanged, so GetCycleBytes did not scale the cached
        // cycle in place.
        Assert.Equal(before, Ringtones.GetCycle("Double"));
    }

    [Fact]
    public void UnknownKeyGivesTheDefaultCadence()
    {
        Assert.Equal(Ringtones.GetCycle(Ringtones.DefaultKey), Ringtones.GetCycle("GibtEsNicht"));
    }

    [Fact]
    public void LoopingProviderContinuesAcrossReadsAndWraps()
    {
        var provider = new LoopingWaveProvider([1, 2, 3, 4, 5], new WaveFormat(8000, 8, 1));
        var first = new byte[3];
        var second = new byte[6];
        Assert.Equal(3, provider.Read(first));
        Assert.Equal(6, provider.Read(second));
        Assert.Equal([1, 2, 3], first);
        // The second read continues at 4 and 5, then wraps to the start for 1 to 4.
        Assert.Equal([4, 5, 1, 2, 3, 4], second);
    }
}
