using NAudio.Codecs;
using NAudio.Wave;
using SIPSorceryMedia.Abstractions;

namespace TorroNo;

/// <summary>
/// Records 8 kHz 16-bit mono in 20 ms buffers and gives them encoded as PCMU, silence while muted.
/// A device failure goes to OnAudioSourceError and is never thrown, so the call goes on without it.
/// </summary>
internal sealed class NAudioMicrophoneSource : IAudioSource, IDisposable
{
    /// <summary>Set only once recording has started: disposing a device that never opened calls winmm too.</summary>
    private WaveInEvent? _waveIn;

    public bool IsMuted { get; set; }

    public event Action<byte[]>? OnAudioSourceEncodedSample;
    public event Action<string>? OnAudioSourceError;

    public void StartAudio()
    {
        try
        {
            var waveIn = new WaveInEvent { WaveFormat = new WaveFormat(8000, 16, 1), BufferMilliseconds = 20 };
            waveIn.DataAvailable += (_, recorded) =>
            {
                var encoded = new byte[recorded.BytesRecorded / 2];
                for (var i = 0; i < encoded.Length; i++)
                {
                    encoded[i] = MuLawEncoder.LinearToMuLawSample(IsMuted ? (short)0 : BitConverter.ToInt16(recorded.Buffer, i * 2));
                }

                OnAudioSourceEncodedSample?.Invoke(encoded);
            };
            waveIn.StartRecording();
            _waveIn = waveIn;
        }
        catch (Exception exception)
        {
            OnAudioSourceError?.Invoke(exception.Message);
        }
    }

    public void CloseAudio()
    {
        try
        {
            _waveIn?.StopRecording();
        }
        catch (Exception exception)
        {
            OnAudioSourceError?.Invoke(exception.Message);
        }
    }

    public void Dispose()
    {
        try
        {
            _waveIn?.Dispose();
        }
        catch (Exception exception)
        {
            OnAudioSourceError?.Invoke(exception.Message);
        }

        _waveIn = null;
    }
}
