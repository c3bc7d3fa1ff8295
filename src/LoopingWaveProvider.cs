using NAudio.Wave;

namespace SoldeRio;

/// <summary>
/// An <see cref="IWaveProvider" /> that endlessly plays back one buffer of
/// bytes. Every read fills the whole destination, so playback never ends on
/// its own.
/// </summary>
internal sealed class LoopingWaveProvider(byte[] buffer, WaveFormat format) : IWaveProvider
{
    private int _position;

    public WaveFormat WaveFormat { get; } = format;

    public int Read(Span<byte> destination)
    {
        int read = 0;
        while (read < destination.Length)
        {
            // Each copy stops at the end of the buffer or of the destination; an empty buffer
            // would loop forever with a count of zero.
            int count = Math.Min(destination.Length - read, buffer.Length - _position);
            buffer.AsSpan(_position, count).CopyTo(destination[read..]);
            read += count;
            // The position is kept between reads, so consecutive reads continue the loop where the
            // last one stopped.
            _position = (_position + count) % buffer.Length;
        }
        return read;
    }
}
