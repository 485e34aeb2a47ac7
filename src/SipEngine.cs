/*
 * Drives one UDP SIP account and at most one call at a time, and reports changes as registration,
 * call, debug or error objects through the emit callback. RegisterAsync builds a fresh transport,
 * user agent and registration agent. Library events then update _registered, the UDP keep-alive
 * timer and the media session from their own threads. Every public command holds _mutex for its
 * whole body, while the event handlers run without it. Each call gets a new media session from
 * RecreateMediaSession, and CloseMediaSession tears it down on hangup, failure, cancel or reset.
 * ResetAsync returns everything to the unregistered state, and both re-registering and shutdown go
 * through it.
 */
using System.Net;
using System.Linq;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace TorroNo;

internal sealed class SipEngine
{
    /// <summary>
    /// A bare CRLF is sent straight to the registrar. It is not a SIP message, only enough traffic
    /// to keep the UDP path between the two endpoints in use between re-registrations.
    /// </summary>
    private static readonly byte[] UdpKeepAlivePayload = System.Text.Encoding.ASCII.GetBytes("\r\n");

    /// <summary>
    /// Receives every outgoing object; SipHelperApp passes its Emit, which writes each one as a
    /// JSON line. Library event handlers call it as well, outside _mutex.
    /// </summary>
    private readonly Action<object> _emit;
    /// <summary>
    /// Held by each public command across its awaits, so commands run strictly one after another;
    /// the event handlers attached below never take it.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    private SIPTransport? _transport;
    private SIPRegistrationUserAgent? _registrationAgent;
    private SIPUserAgent? _userAgent;
    /// <summary>
    /// An incoming INVITE that is ringing but not yet answered. HandleIncomingCall sets it, and a
    /// successful answer, a reject, a hangup, a caller cancel or a reset clears it. While it is
    /// non-null, new outgoing and incoming calls are refused.
    /// </summary>
    private SIPServerUserAgent? _pendingIncomingCall;
    private System.Threading.Timer? _udpKeepAliveTimer;
    /// <summary>
    /// Used only by the keep-alive. If either address could not be found, the keep-alive stays off
    /// while registration itself still proceeds.
    /// </summary>
    private SIPEndPoint? _localSipEndPoint;
    private SIPEndPoint? _registrarSipEndPoint;
    private VoIPMediaSession? _mediaSession;
    private NAudioMicrophoneSource? _audioSource;
    private NAudioSpeakerSink? _audioSink;

    private int _port;
    private string _phone = string.Empty;
    private string _password = string.Empty;
    private string _server = string.Empty;
    private string _remoteNumber = string.Empty;
    private string _displayName = string.Empty;
    /// <summary>
    /// Set and cleared by the registration agent's events, not by RegisterAsync itself; CallAsync
    /// and each keep-alive tick read it.
    /// </summary>
    private bool _registered;
    /// <summary>
    /// Survives across calls: each new microphone source starts with this value, so a mute toggled
    /// between calls still applies to the next one.
    /// </summary>
    private bool _muted;
    /// <summary>
    /// Lets ShutdownAsync reset only once, so a shutdown command followed by the end-of-input
    /// shutdown returns early the second time.
    /// </summary>
    private bool _disposed;

    public SipEngine(Action<object> emit)
    {
        _emit = emit;
    }

    public async Task RegisterAsync(RegisterCommand command)
    {
        await _mutex.WaitAsync();
        try
        {
            // Checked before the reset, so a request for another transport leaves any existing
            // registration running.
            if (!string.Equals(command.Transport, "UDP", StringComparison.OrdinalIgnoreCase))
            {
                EmitRegistration("failed", $"Windows SIP helper currently supports only UDP. Current transport: {command.Transport}");
                return;
            }

            // Tears down the previous account without a zero-expiry REGISTER. The validation below
            // runs after this, so a request with missing fields still leaves the engine
            // unregistered.
            await ResetAsync(sendZeroExpiryRegister: false);

            _phone = command.Phone?.Trim() ?? string.Empty;
            _password = command.Password ?? string.Empty;
            _server = command.Server?.Trim() ?? string.Empty;
            _port = command.Port;

            if (_phone.Length == 0 || _password.Length == 0 || _server.Length == 0 || _port <= 0)
            {
                EmitRegistration("failed", "Missing SIP registration parameters.");
                return;
            }

            _transport = new SIPTransport();
            // Binds UDP on every IPv4 interface with port 0, so the operating system picks a free
            // local port for this registration.
            var udpChannel = new SIPUDPChannel(new IPEndPoint(IPAddress.Any, 0), false);
            _transport.AddSIPChannel(udpChannel);
            // The channel's local address is read through reflection, trying each property name in
            // turn. The result only feeds the keep-alive.
            _localSipEndPoint = TryGetSipEndPoint(udpChannel, "SIPChannelEndPoint", "ListeningSIPEndPoint", "LocalSIPEndPoint");
            // Resolved apart from the registration agent, which is given the host:port string;
            // this address is only the keep-alive target.
            _registrarSipEndPoint = await ResolveRegistrarEndPointAsync(_server, _port);
            // If no endpoint could be built, the raw property text is logged instead, so the debug
            // line still shows what the channel reported.
            EmitDebug("register:udp-channel", new
            {
                target = $"{_server}:{_port}",
                localEndpoint = _localSipEndPoint?.ToString() ?? TryGetPropertyString(udpChannel, "SIPChannelEndPoint") ?? TryGetPropertyString(udpChannel, "ListeningSIPEndPoint") ?? TryGetPropertyString(udpChannel, "LocalSIPEndPoint"),
                registrarEndPoint = _registrarSipEndPoint?.ToString()
            });

            // Shares the registration's transport, so incoming INVITEs reaching that port arrive
            // at HandleIncomingCall through the handlers attached next.
            _userAgent = new SIPUserAgent(_transport, null, true, null);
            AttachUserAgentHandlers(_userAgent);

            _registrationAgent = new SIPRegistrationUserAgent(
                _transport,
                _phone,
                _password,
                $"{_server}:{_port}",
                60,
                30,
                10,
                3,
                false,
                true);

            // These handlers fire on library threads after Start, usually once the mutex is
            // already released; they only flip _registered, switch the keep-alive and report.
            _registrationAgent.RegistrationSuccessful += (_, _) =>
            {
                _registered = true;
                StartUdpKeepAlive();
                EmitDebug("register:ok", new { target = $"{_server}:{_port}", phone = _phone });
                EmitRegistration("ok");
            };

            _registrationAgent.RegistrationRemoved += (_, _) =>
            {
                _registered = false;
                StopUdpKeepAlive();
                EmitDebug("register:cleared", new { target = $"{_server}:{_port}", phone = _phone });
                EmitRegistration("cleared");
            };

            // A temporary failure reaches the client as failed, the same as a final one, and stops
            // the keep-alive; a later success handler would start it again.
            _registrationAgent.RegistrationTemporaryFailure += (_, _, error) =>
            {
                _registered = false;
                StopUdpKeepAlive();
                EmitDebug("register:temporary-failure", new { target = $"{_server}:{_port}", phone = _phone, error });
                EmitRegistration("failed", error);
            };

            _registrationAgent.RegistrationFailed += (_, _, error) =>
            {
                _registered = false;
                StopUdpKeepAlive();
                EmitDebug("register:failed", new { target = $"{_server}:{_port}", phone = _phone, error });
                EmitRegistration("failed", error);
            };

            // Emitted before Start so the client sees progress ahead of any ok or failed from the
            // handlers above.
            EmitRegistration("progress");
            _registrationAgent.Start();
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task UnregisterAsync()
    {
        await _mutex.WaitAsync();
        try
        {
            // Sends a zero-expiry REGISTER to remove the binding; cleared is then emitted here
            // even when nothing was registered.
            await ResetAsync(sendZeroExpiryRegister: true);
            EmitRegistration("cleared");
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task CallAsync(CallCommand command)
    {
        await _mutex.WaitAsync();
        try
        {
            // _registered comes from the registration events, so a call made right after register
            // is refused until the ok state has arrived.
            if (!_registered || _userAgent is null)
            {
                EmitCall("failed", error: "SIP is not registered.");
                return;
            }

            // Accepts a bare number or a SIP or tel URI, reduced to its user part by
            // NormalizeIdentity.
            var remote = NormalizeIdentity(command.Number);
            if (remote.Length == 0)
            {
                EmitCall("failed", error: "Missing destination number.");
                return;
            }

            // One call at a time: a call that rings, runs or is being dialled keeps its media.
            if (_pendingIncomingCall is not null || _userAgent.IsCallActive || _userAgent.IsCalling)
            {
                // Sent as a plain error, not a call state, so no state change is reported for the
                // call that is already running.
                _emit(new { type = "error", message = "A call is already in progress." });
                return;
            }

            _remoteNumber = remote;
            _displayName = remote;

            // The media session must exist before dialling because it is handed to Call; the
            // failure and hangup handlers close it.
            RecreateMediaSession();
            EmitCall("outgoingInit", remoteNumber: _remoteNumber, displayName: _displayName);

            // Example: number 1001 with port 5060 gives sip:1001@<server>:5060;transport=udp,
            // using the server text trimmed at register time.
            var destination = $"sip:{remote}@{_server}:{_port};transport=udp";
            // Captured so the background task can later tell whether a reset has replaced or
            // removed the user agent.
            var userAgent = _userAgent;
            // Dialling runs in the background so _mutex is released at once; hangup and other
            // commands can then run while the call rings.
            _ = Task.Run(async () =>
            {
                try
                {
                    var success = await _userAgent.Call(
                        destination,
                        _phone,
                        _password,
                        _mediaSession,
                        60);

                    if (!success)
                    {
                        // A refusal (ClientCallFailed) or a hangup has already closed the media
                        // session and told the client; a reset (shutdown, a new register) has not.
                        // A hangup or reset under way holds _mutex till then.
                        await _mutex.WaitAsync();
                        // Released straight away, because the wait is only a barrier and no work
                        // is done under it.
                        _mutex.Release();
                        // Example: a refusal fires ClientCallFailed, which nulls _mediaSession
                        // while the agent is unchanged, so nothing more is sent. After a
                        // re-register, _userAgent no longer equals the captured one, so failed is
                        // reported here.
                        if (_mediaSession is not null || _userAgent != userAgent)
                        {
                            EmitCall("failed", remoteNumber: remote, displayName: remote, error: "SIP call failed.");
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception from dialling becomes a failed call state instead of vanishing
                    // inside the discarded task.
                    EmitCall("failed", remoteNumber: _remoteNumber, displayName: _displayName, error: exception.Message);
                }
            });
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task AnswerAsync()
    {
        await _mutex.WaitAsync();
        try
        {
            // Without a ringing incoming call there is nothing to answer, and the command is
            // silently ignored.
            if (_userAgent is null || _pendingIncomingCall is null)
            {
                return;
            }

            // The media session is created only at answer time, so a call that is rejected or
            // cancelled while ringing never gets one.
            RecreateMediaSession();
            EmitCall("connecting", remoteNumber: _remoteNumber, displayName: _displayName);

            var answered = await _userAgent.Answer(_pendingIncomingCall, _mediaSession, IPAddress.Any);
            // On failure the pending call stays set, so the client can still reject or hang up; it
            // is cleared only once the answer succeeds.
            if (!answered)
            {
                EmitCall("failed", remoteNumber: _remoteNumber, displayName: _displayName, error: "Failed to answer incoming call.");
                return;
            }

            _pendingIncomingCall = null;
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task RejectAsync()
    {
        await _mutex.WaitAsync();
        try
        {
            // Answers 486 Busy Here with the reason Declined. With nothing pending, the media is
            // still closed and ended is still emitted.
            _pendingIncomingCall?.Reject(SIPResponseStatusCodesEnum.BusyHere, "Declined");
            _pendingIncomingCall = null;
            CloseMediaSession();
            EmitCall("ended", remoteNumber: _remoteNumber, displayName: _displayName);
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task HangupAsync()
    {
        await _mutex.WaitAsync();
        try
        {
            // A call that is still ringing is ended through its server agent; an established or
            // outgoing call is ended through the user agent below.
            if (_pendingIncomingCall is not null)
            {
                _pendingIncomingCall.Hangup(true);
                _pendingIncomingCall = null;
            }

            _userAgent?.Hangup();
            // If a hangup handler also closes the session, the second close finds only nulls and
            // does nothing.
            CloseMediaSession();
            EmitCall("ended", remoteNumber: _remoteNumber, displayName: _displayName);
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task ToggleMuteAsync()
    {
        await _mutex.WaitAsync();
        try
        {
            // Flips even with no call, so the next call starts muted or unmuted to match.
            _muted = !_muted;
            if (_audioSource is not null)
            {
                _audioSource.IsMuted = _muted;
            }
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task ToggleHoldAsync()
    {
        await _mutex.WaitAsync();
        try
        {
            // Only an established call can be held; while it is ringing or dialling, the toggle is
            // ignored.
            if (_userAgent is null || !_userAgent.IsCallActive)
            {
                return;
            }

            // This reflects this side's hold only; a hold from the far end is reported by the
            // RemotePutOnHold handler instead.
            if (_userAgent.IsOnLocalHold)
            {
                _userAgent.TakeOffHold();
                EmitCall("connected", remoteNumber: _remoteNumber, displayName: _displayName);
            }
            else
            {
                _userAgent.PutOnHold();
                EmitCall("held", remoteNumber: _remoteNumber, displayName: _displayName);
            }
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task SendDtmfAsync(DtmfCommand command)
    {
        await _mutex.WaitAsync();
        try
        {
            if (_userAgent is null || string.IsNullOrWhiteSpace(command.Digits))
            {
                return;
            }

            // Digits are sent one at a time, each awaited before the next, and unmapped characters
            // are skipped: "12#x" sends 1, 2 and 11 and drops x.
            foreach (var character in command.Digits.Trim())
            {
                var tone = character switch
                {
                    '0' => (byte)0,
                    '1' => (byte)1,
                    '2' => (byte)2,
                    '3' => (byte)3,
                    '4' => (byte)4,
                    '5' => (byte)5,
                    '6' => (byte)6,
                    '7' => (byte)7,
                    '8' => (byte)8,
                    '9' => (byte)9,
                    '*' => (byte)10,
                    '#' => (byte)11,
                    'A' or 'a' => (byte)12,
                    'B' or 'b' => (byte)13,
                    'C' or 'c' => (byte)14,
                    'D' or 'd' => (byte)15,
                    _ => (byte?)null
                };

                if (tone is not null)
                {
                    await _userAgent.SendDtmf(tone.Value);
                }
            }
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task ShutdownAsync()
    {
        await _mutex.WaitAsync();
        try
        {
            if (_disposed)
            {
                return;
            }

            // Set before the reset, which sends a zero-expiry REGISTER to remove the binding.
            _disposed = true;
            await ResetAsync(sendZeroExpiryRegister: true);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Maps user agent events to call states. The handlers run on library threads without _mutex
    /// and report the _remoteNumber and _displayName set by CallAsync or HandleIncomingCall.
    /// </summary>
    private void AttachUserAgentHandlers(SIPUserAgent userAgent)
    {
        userAgent.ClientCallTrying += (_, _) =>
        {
            EmitCall("outgoingProgress", remoteNumber: _remoteNumber, displayName: _displayName);
        };

        userAgent.ClientCallRinging += (_, _) =>
        {
            EmitCall("outgoingRinging", remoteNumber: _remoteNumber, displayName: _displayName);
        };

        userAgent.ClientCallAnswered += (_, _) =>
        {
            EmitCall("connected", remoteNumber: _remoteNumber, displayName: _displayName);
        };

        userAgent.ClientCallFailed += (_, errorMessage, _) =>
        {
            // Closing the media here is what lets CallAsync's background task skip its own failed
            // report.
            CloseMediaSession();
            EmitCall("failed", remoteNumber: _remoteNumber, displayName: _displayName, error: errorMessage);
        };

        userAgent.OnCallHungup += _ =>
        {
            CloseMediaSession();
            EmitCall("ended", remoteNumber: _remoteNumber, displayName: _displayName);
        };

        userAgent.ServerCallCancelled += (_, _) =>
        {
            // The caller gave up before an answer; dropping the pending call lets a new one come
            // in.
            _pendingIncomingCall = null;
            CloseMediaSession();
            EmitCall("ended", remoteNumber: _remoteNumber, displayName: _displayName);
        };

        userAgent.RemotePutOnHold += () =>
        {
            // A hold from the far end maps to the same held and connected states as a local
            // toggle.
            EmitCall("held", remoteNumber: _remoteNumber, displayName: _displayName);
        };

        userAgent.RemoteTookOffHold += () =>
        {
            EmitCall("connected", remoteNumber: _remoteNumber, displayName: _displayName);
        };

        userAgent.OnIncomingCall += (agent, request) => HandleIncomingCall(agent, request);
    }

    private void HandleIncomingCall(SIPUserAgent userAgent, SIPRequest request)
    {
        EmitDebug("incoming:request", new
        {
            method = request.Method.ToString(),
            from = request.Header.From?.ToString(),
            to = request.Header.To?.ToString(),
            remoteEndPoint = request.RemoteSIPEndPoint?.ToString()
        });

        // Mirrors the busy rule in CallAsync: the extra INVITE is accepted only to obtain a server
        // agent and refuse it with 486 at once. The current call and its fields stay untouched.
        if (_pendingIncomingCall is not null || userAgent.IsCallActive || userAgent.IsCalling)
        {
            var busy = userAgent.AcceptCall(request);
            busy?.Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy");
            return;
        }

        _pendingIncomingCall = userAgent.AcceptCall(request);
        // Trying and then Ringing go out immediately; the call then waits for an answer, reject,
        // hangup or cancel.
        _pendingIncomingCall?.Progress(SIPResponseStatusCodesEnum.Trying, null, null, null, null);
        _pendingIncomingCall?.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);

        var from = request.Header.From;
        _remoteNumber = NormalizeIdentity(from?.FromURI?.User);
        // Example: From "Desk" <sip:1001@host> gives number 1001 and name Desk; with no name, the
        // number is used as the name too.
        _displayName = string.IsNullOrWhiteSpace(from?.FromName) ? _remoteNumber : from!.FromName!.Trim().Trim('"');
        EmitCall("incomingReceived", remoteNumber: _remoteNumber, displayName: _displayName);
    }

    private void RecreateMediaSession()
    {
        // Closes any previous session first, so at most one microphone and speaker pair exists at
        // a time.
        CloseMediaSession();

        _audioSource = new NAudioMicrophoneSource
        {
            IsMuted = _muted
        };

        _audioSink = new NAudioSpeakerSink();

        // Device errors go out as plain errors and do not end the call.
        _audioSource.OnAudioSourceError += error => _emit(new { type = "error", message = $"Microphone error: {error}" });
        _audioSink.OnAudioSinkError += error => _emit(new { type = "error", message = $"Speaker error: {error}" });

        var mediaEndPoints = new SIPSorceryMedia.Abstractions.MediaEndPoints
        {
            AudioSource = _audioSource,
            AudioSink = _audioSink
        };

        _mediaSession = new VoIPMediaSession(mediaEndPoints);
    }

    private void CloseMediaSession()
    {
        // A failing close is ignored so the audio objects are still disposed. Afterwards every
        // media field is null, so calling this again does nothing.
        try
        {
            _mediaSession?.Close("call-ended");
        }
        catch
        {
            // ignored
        }

        _mediaSession = null;
        _audioSource?.Dispose();
        _audioSource = null;
        _audioSink?.Dispose();
        _audioSink = null;
    }

    private void StartUdpKeepAlive()
    {
        // Clears any earlier timer first, so repeated successes never leave two timers running.
        StopUdpKeepAlive();

        if (_transport is null || _localSipEndPoint is null || _registrarSipEndPoint is null)
        {
            EmitDebug("keepalive:disabled", new
            {
                hasTransport = _transport is not null,
                localEndPoint = _localSipEndPoint?.ToString(),
                registrarEndPoint = _registrarSipEndPoint?.ToString()
            });
            return;
        }

        // The first packet goes out after 15 seconds, then one every 20. The callback is async, so
        // a tick does not wait for the previous send.
        _udpKeepAliveTimer = new System.Threading.Timer(
            async _ => await SendUdpKeepAliveAsync(),
            null,
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(20));

        EmitDebug("keepalive:started", new
        {
            localEndPoint = _localSipEndPoint.ToString(),
            registrarEndPoint = _registrarSipEndPoint.ToString(),
            intervalSeconds = 20
        });
    }

    private void StopUdpKeepAlive()
    {
        _udpKeepAliveTimer?.Dispose();
        _udpKeepAliveTimer = null;
    }

    private async Task SendUdpKeepAliveAsync()
    {
        // Copied to locals first, because a reset on another thread may null the fields between
        // the check and the send.
        var transport = _transport;
        var localEndPoint = _localSipEndPoint;
        var registrarEndPoint = _registrarSipEndPoint;

        // A tick that lands after registration has dropped sends nothing.
        if (!_registered || transport is null || localEndPoint is null || registrarEndPoint is null)
        {
            return;
        }

        try
        {
            await transport.SendRawAsync(localEndPoint, registrarEndPoint, UdpKeepAlivePayload);
        }
        catch (Exception exception)
        {
            // Send errors are only logged; the timer keeps running.
            EmitDebug("keepalive:error", new
            {
                message = exception.Message
            });
        }
    }

    private static async Task<SIPEndPoint?> ResolveRegistrarEndPointAsync(string server, int port)
    {
        // An IP literal is used as it is, without a DNS lookup.
        if (IPAddress.TryParse(server, out var directAddress))
        {
            return new SIPEndPoint(SIPProtocolsEnum.udp, directAddress, port);
        }

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(server);
            // Prefers IPv4 because the UDP channel is bound to IPAddress.Any, an IPv4 address;
            // otherwise it falls back to the first address of any family.
            var selected = addresses.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                ?? addresses.FirstOrDefault();
            // Returns null when no address comes back; any lookup error also gives null. Either
            // way, only the keep-alive is switched off.
            return selected is null ? null : new SIPEndPoint(SIPProtocolsEnum.udp, selected, port);
        }
        catch
        {
            return null;
        }
    }

    private static SIPEndPoint? TryGetSipEndPoint(object target, params string[] propertyNames)
    {
        // The first property that yields an endpoint wins. A missing property, a null value or a
        // parse error moves on to the next name, and null is returned when none fits.
        foreach (var propertyName in propertyNames)
        {
            try
            {
                var property = target.GetType().GetProperty(propertyName);
                var value = property?.GetValue(target);

                if (value is SIPEndPoint sipEndPoint)
                {
                    return sipEndPoint;
                }

                if (value is IPEndPoint ipEndPoint)
                {
                    return new SIPEndPoint(ipEndPoint);
                }

                if (value is string stringValue && !string.IsNullOrWhiteSpace(stringValue))
                {
                    return SIPEndPoint.ParseSIPEndPoint(stringValue);
                }
            }
            catch
            {
                // ignored
            }
        }

        return null;
    }

    private Task ResetAsync(bool sendZeroExpiryRegister)
    {
        // Order matters. The media and the ringing call go first, then the registration agent,
        // which may still send a zero-expiry REGISTER. The transport is shut down last, since both
        // that unregister and the hangup send over it.
        CloseMediaSession();
        _pendingIncomingCall = null;
        StopUdpKeepAlive();

        try
        {
            // Each throwing step is wrapped so one failure does not stop the rest of the teardown.
            _registrationAgent?.Stop(sendZeroExpiryRegister);
        }
        catch
        {
            // ignored
        }

        _registrationAgent = null;

        try
        {
            _userAgent?.Hangup();
        }
        catch
        {
            // ignored
        }

        _userAgent?.Close();
        _userAgent = null;

        if (_transport is not null)
        {
            _transport.Shutdown();
            _transport = null;
        }

        _localSipEndPoint = null;
        _registrarSipEndPoint = null;
        // Cleared here together with the call fields, so the engine ends in the same state as
        // before any register.
        _registered = false;
        _remoteNumber = string.Empty;
        _displayName = string.Empty;
        // Every step above is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The states used are progress, ok, cleared and failed. A null error is omitted from the JSON
    /// by the writer's options.
    /// </summary>
    private void EmitRegistration(string state, string? error = null)
    {
        _emit(new
        {
            type = "registration",
            state,
            error
        });
    }

    /// <summary>
    /// Call states are outgoingInit, outgoingProgress, outgoingRinging, incomingReceived,
    /// connecting, connected, held, ended and failed; null fields are dropped when written.
    /// </summary>
    private void EmitCall(string state, string? remoteNumber = null, string? displayName = null, string? error = null)
    {
        _emit(new
        {
            type = "call",
            state,
            remoteNumber,
            displayName,
            error
        });
    }

    private void EmitDebug(string eventName, object? data = null)
    {
        _emit(new
        {
            type = "debug",
            @event = eventName,
            data
        });
    }

    /// <summary>
    /// Returns the property's text for logging, or null when the property is missing or throws.
    /// </summary>
    private static string? TryGetPropertyString(object target, string propertyName)
    {
        try
        {
            return target.GetType().GetProperty(propertyName)?.GetValue(target)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Example: " sip:1001@host;user=phone " is trimmed, loses sip:, and is cut at the @ to give
    /// 1001. The input tel:200;ext=5 loses tel: and is cut at the ; to give 200.
    /// </summary>
    private static string NormalizeIdentity(string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return string.Empty;
        }

        // Removes the scheme wherever it occurs and in any letter case, not only as a prefix.
        value = value.Replace("sip:", string.Empty, StringComparison.OrdinalIgnoreCase);
        value = value.Replace("tel:", string.Empty, StringComparison.OrdinalIgnoreCase);

        var atIndex = value.IndexOf('@');
        if (atIndex >= 0)
        {
            value = value[..atIndex];
        }

        var paramIndex = value.IndexOf(';');
        if (paramIndex >= 0)
        {
            value = value[..paramIndex];
        }

        return value.Trim().Trim('"');
    }
}
