using NAudio.Codecs;
using NAudio.Wave;
using SIPSorceryMedia.Abstractions;

namespace TorroNo;

/// <summary>
/// Plays PCMU payloads, decoded to 8 kHz 16-bit mono, through a buffer. A device failure goes to
/// OnAudioSinkError and is never thrown, so the call goes on without it.
/// </summary>
internal sealed class NAudioSpeakerSink : IAudioSink, IDisposable
{
    private readonly BufferedWaveProvider _buffer = new(new WaveFormat(8000, 16, 1)) { DiscardOnBufferOverflow = true };
    /// <summary>Set only once playback has started: disposing a device that never opened calls winmm too.</summary>
    private WaveOutEvent? _waveOut;

    public event Action<string>? OnAudioSinkError;

    public void StartAudioSink()
    {
        try
        {
            var waveOut = new WaveOutEvent();
            waveOut.Init(_buffer);
            waveOut.Play();
            _waveOut = waveOut;
        }
        catch (Exception exception)
        {
            OnAudioSinkError?.Invoke(exception.Message);
        }
    }

    public void GotAudioRtp(byte[] payload)
    {
        var linear = new byte[payload.Length * 2];
        for (var i = 0; i < payload.Length; i++)
        {
            BitConverter.TryWriteBytes(linear.AsSpan(i * 2), MuLawDecoder.MuLawToLinearSample(payload[i]));
        }

        _buffer.AddSamples(linear, 0, linear.Length);
    }

    public void CloseAudioSink()
    {
        try
        {
            _waveOut?.Stop();
        }
        catch (Exception exception)
        {
            OnAudioSinkError?.Invoke(exception.Message);
        }
    }

    public void Dispose()
    {
        try
        {
            _waveOut?.Dispose();
        }
        catch (Exception exception)
        {
            OnAudioSinkError?.Invoke(exception.Message);
        }

        _waveOut = null;
    }
}
