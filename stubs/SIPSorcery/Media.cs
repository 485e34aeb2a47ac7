// Stand-in for the media side of the SIP library that SipEngine was written against, which no
// registry here serves: SDP offers and answers, and PCMU audio and RFC 4733 DTMF over RTP.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    /// <summary>Gives encoded PCMU samples, 8000 a second, once started.</summary>
    public interface IAudioSource
    {
        event Action<byte[]>? OnAudioSourceEncodedSample;
        void StartAudio();
        void CloseAudio();
    }

    /// <summary>Plays the PCMU payloads that it is handed.</summary>
    public interface IAudioSink
    {
        void StartAudioSink();
        void GotAudioRtp(byte[] payload);
        void CloseAudioSink();
    }

    public sealed class MediaEndPoints
    {
        public IAudioSource? AudioSource { get; set; }
        public IAudioSink? AudioSink { get; set; }
    }
}

namespace SIPSorcery.Media
{
    /// <summary>One call's audio: PCMU (payload 0) and telephone-event (payload 101) on its own RTP port.</summary>
    public sealed class VoIPMediaSession
    {
        private readonly MediaEndPoints _endPoints;
        /// <summary>
        /// Only RTP goes over this socket, and no RTCP reports are ever sent, unlike SIPSorcery's
        /// media session, which also sends RTCP.
        /// </summary>
        private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly uint _ssrc = (uint)Random.Shared.Next();
        private readonly object _sync = new();
        private IPEndPoint? _remote;
        private ushort _sequence;
        private uint _timestamp;
        private int _sdpVersion;
        private bool _started;
        private bool _closed;

        public VoIPMediaSession(MediaEndPoints endPoints)
        {
            _endPoints = endPoints;
            _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        internal string CreateOffer(IPAddress local, string direction = "sendrecv") =>
            $"v=0\r\no=- {_ssrc} {++_sdpVersion} IN IP4 {local}\r\ns=-\r\nc=IN IP4 {local}\r\nt=0 0\r\n" +
            $"m=audio {((IPEndPoint)_socket.LocalEndPoint!).Port} RTP/AVP 0 101\r\na=rtpmap:0 PCMU/8000\r\n" +
            $"a=rtpmap:101 telephone-event/8000\r\na=fmtp:101 0-15\r\na={direction}\r\n";

        internal string CreateAnswer(string offer, IPAddress local)
        {
            SetRemoteDescription(offer);
            // The answer always lists PCMU and telephone-event whatever the offer holds;
            // SIPSorcery's session keeps only the formats both sides support.
            return CreateOffer(local, Direction(offer) switch
            {
                "sendonly" => "recvonly",
                "recvonly" => "sendonly",
                "inactive" => "inactive",
                _ => "sendrecv"
            });
        }

        internal void SetRemoteDescription(string sdp)
        {
            var address = Regex.Match(sdp, @"c=IN IP4 (\S+)").Groups[1].Value;
            var port = Regex.Match(sdp, @"m=audio (\d+)").Groups[1].Value;
            if (IPAddress.TryParse(address, out var ip) && int.TryParse(port, out var number))
            {
                _remote = new IPEndPoint(ip, number);
            }
        }

        internal static string Direction(string sdp) =>
            Regex.Match(sdp, "a=(sendrecv|sendonly|recvonly|inactive)") is { Success: true } match ? match.Groups[1].Value : "sendrecv";

        internal void Start()
        {
            if (_started || _closed)
            {
                return;
            }

            _started = true;
            if (_endPoints.AudioSource is { } source)
            {
                source.OnAudioSourceEncodedSample += SendAudio;
                source.StartAudio();
            }

            _endPoints.AudioSink?.StartAudioSink();
            new Thread(Receive) { IsBackground = true }.Start();
        }

        /// <summary>RFC 4733: the first packet marked, one timestamp, the duration growing, three end packets.</summary>
        public async Task SendDtmf(byte tone)
        {
            uint timestamp;
            lock (_sync)
            {
                timestamp = _timestamp;
            }

            for (var packet = 1; packet <= 8; packet++)
            {
                var duration = Math.Min(packet, 5) * 160;
                lock (_sync)
                {
                    Send(101, packet == 1, timestamp, [tone, (byte)(packet > 5 ? 0x8A : 0x0A), (byte)(duration >> 8), (byte)duration]);
                }

                if (packet < 5)
                {
                    await Task.Delay(20);
                }
            }

            // The next event or sample starts after this one.
            lock (_sync)
            {
                _timestamp += 800;
            }
        }

        public void Close(string reason)
        {
            lock (_sync)
            {
                if (_closed)
                {
                    return;
                }

                _closed = true;
                _socket.Close();
            }

            if (_endPoints.AudioSource is { } source)
            {
                source.OnAudioSourceEncodedSample -= SendAudio;
                source.CloseAudio();
            }

            _endPoints.AudioSink?.CloseAudioSink();
        }

        private void SendAudio(byte[] sample)
        {
            lock (_sync)
            {
                Send(0, false, _timestamp, sample);
                _timestamp += (uint)sample.Length;
            }
        }

        private void Send(byte payloadType, bool marker, uint timestamp, byte[] payload)
        {
            if (_remote is null || _closed)
            {
                return;
            }

            var packet = new byte[12 + payload.Length];
            packet[0] = 0x80;
            packet[1] = (byte)((marker ? 0x80 : 0) | payloadType);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _sequence++);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
            payload.CopyTo(packet, 12);
            _socket.SendTo(packet, _remote);
        }

        private void Receive()
        {
            var buffer = new byte[2048];
            while (true)
            {
                int length;
                try
                {
                    length = _socket.Receive(buffer);
                }
                catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue;
                }
                catch
                {
                    return;
                }

                // The payload of a PCMU packet, past the CSRC list.
                var offset = 12 + 4 * (buffer[0] & 0x0F);
                // Header extensions and padding are not stripped in this stub, unlike SIPSorcery's
                // RTP packet parsing, so such a payload reaches the sink with them still in it.
                if ((buffer[1] & 0x7F) == 0 && offset < length)
                {
                    _endPoints.AudioSink?.GotAudioRtp(buffer[offset..length]);
                }
            }
        }
    }
}
