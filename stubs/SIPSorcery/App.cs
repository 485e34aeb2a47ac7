// Stand-in for the user agents of the SIP library that SipEngine was written against, which no
// registry here serves: registration with digest credentials, and one call at a time.
using System.Net;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

/// <summary>
/// Keeps one binding at the registrar. A failed attempt is tried again after retryIntervalSeconds,
/// a final refusal (such as a wrong password) only with retryAfterRefusal, and no more after
/// maxFailedAttempts in a row; with refresh, the binding is renewed refreshMarginSeconds before it expires.
/// </summary>
public sealed class SIPRegistrationUserAgent(SIPTransport transport, string user, string password, string server, int expiry,
    int retryIntervalSeconds, int refreshMarginSeconds, int maxFailedAttempts, bool retryAfterRefusal, bool refresh)
{
    /// <summary>How long an attempt waits for its final answer: timer F of RFC 3261.</summary>
    private const int AnswerTimeoutSeconds = 32;

    private readonly string _callId = Guid.NewGuid().ToString("N");
    private readonly string _fromTag = Guid.NewGuid().ToString("N")[..10];
    private readonly object _sync = new();
    private SIPRequest? _request;
    private SIPResponse? _challenge;
    private Timer? _timer;
    private int _cseq;
    private int _failedAttempts;
    private bool _stopped;

    public event Action<string, SIPResponse>? RegistrationSuccessful;
    public event Action<string, SIPResponse>? RegistrationRemoved;
    public event Action<string, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<string, SIPResponse?, string>? RegistrationFailed;

    private string AddressOfRecord => $"sip:{user}@{server}";

    public void Start()
    {
        transport.SIPTransportResponseReceived += OnResponse;
        lock (_sync)
        {
            Send(expiry, null);
        }
    }

    /// <summary>With true, the binding is removed at once with the credentials of the last challenge.</summary>
    public void Stop(bool sendZeroExpiry)
    {
        lock (_sync)
        {
            _stopped = true;
            _timer?.Dispose();
            if (sendZeroExpiry)
            {
                Send(0, _challenge);
            }
        }
    }

    private void Send(int requestedExpiry, SIPResponse? challenge)
    {
        var uri = $"sip:{server}";
        var destination = new SIPURI(uri).ToIPEndPoint();
        _request = transport.CreateRequest(destination, "REGISTER", uri, $"<{AddressOfRecord}>;tag={_fromTag}", $"<{AddressOfRecord}>", _callId, ++_cseq, user);
        _request.Header.Add("Expires", requestedExpiry);
        if (challenge is not null)
        {
            _request.Header.Fields.Add(SIPDigest.Authorise(challenge, "REGISTER", uri, user, password));
        }

        transport.Send(destination, _request);
        if (requestedExpiry > 0)
        {
            Schedule(AnswerTimeoutSeconds, () => Fail(null, "No answer from the registrar.", temporary: true));
        }
    }

    private void OnResponse(SIPResponse response)
    {
        lock (_sync)
        {
            var request = _request;
            if (request is null || response.Status < 200 || response.Header.CallId != _callId || response.Header.CSeq != request.Header.CSeq)
            {
                return;
            }

            _timer?.Dispose();
            var requestedExpiry = int.Parse(request.Header["Expires"]!);
            if (response.Status is 401 or 407 && !request.Header.Fields.Any(f => f.Name.EndsWith("Authorization")) && !_stopped)
            {
                _challenge = response;
                Send(requestedExpiry, response);
            }
            else if (response.Status >= 300)
            {
                // A 423 Interval Too Brief is handled here like any other refusal and is never
                // retried with a longer expiry, whereas SIPSorcery's registration agent reads the
                // registrar's Min-Expires and registers again with it.
                Fail(response, $"{response.Status} {response.ReasonPhrase}", temporary: false);
            }
            else if (requestedExpiry == 0)
            {
                RegistrationRemoved?.Invoke(AddressOfRecord, response);
            }
            else if (!_stopped)
            {
                _failedAttempts = 0;
                if (refresh)
                {
                    // The refresh is timed from the expiry that was asked for, because the expiry
                    // the registrar grants in its 200 is never read in this stub; SIPSorcery's
                    // registration agent schedules the refresh from the granted value.
                    Schedule(Math.Max(1, expiry - refreshMarginSeconds), () => Send(expiry, null));
                }

                RegistrationSuccessful?.Invoke(AddressOfRecord, response);
            }
        }
    }

    private void Fail(SIPResponse? response, string error, bool temporary)
    {
        if ((temporary || retryAfterRefusal) && ++_failedAttempts < maxFailedAttempts)
        {
            Schedule(retryIntervalSeconds, () => Send(expiry, null));
        }

        (temporary ? RegistrationTemporaryFailure : RegistrationFailed)?.Invoke(AddressOfRecord, response, error);
    }

    private void Schedule(int seconds, Action action)
    {
        _timer?.Dispose();
        _timer = new Timer(_ =>
        {
            lock (_sync)
            {
                try
                {
                    if (!_stopped)
                    {
                        action();
                    }
                }
                catch
                {
                    // A transport shut down meanwhile ends the attempt.
                }
            }
        }, null, seconds * 1000, Timeout.Infinite);
    }
}

/// <summary>One incoming INVITE until it is answered or refused.</summary>
public sealed class SIPServerUserAgent(SIPUserAgent agent, SIPTransport transport, SIPRequest invite)
{
    internal SIPRequest Invite => invite;
    internal string Tag { get; } = Guid.NewGuid().ToString("N")[..10];

    /// <summary>A provisional response; the reason defaults to the status name, and nothing more is sent.</summary>
    public void Progress(SIPResponseStatusCodesEnum status, string? reason, string[]? customHeaders, string? contentType, string? body) =>
        Respond((int)status, reason ?? status.ToString());

    public void Reject(SIPResponseStatusCodesEnum status, string reason) => Refuse((int)status, reason);

    /// <summary>Refuses the call while it is not answered.</summary>
    public void Hangup(bool clearCall) => Refuse(603, "Decline");

    internal void Refuse(int status, string reason)
    {
        if (agent.Forget(this))
        {
            Respond(status, reason);
        }
    }

    internal void Respond(int status, string reason, string body = "", string? contact = null)
    {
        var response = invite.CreateResponse(status, reason, Tag);
        if (contact is not null)
        {
            response.Header.Add("Contact", contact);
        }

        response.Body = body;
        transport.Send(invite, response);
    }
}

/// <summary>
/// Dials or answers one call at a time and runs it until it ends. Requests outside a call go to
/// outboundProxy where one is given, Close shuts the transport down where it is owned, and a dialled
/// call's From carries displayName where one is given.
/// </summary>
public sealed class SIPUserAgent
{
    private readonly SIPTransport _transport;
    private readonly SIPEndPoint? _outboundProxy;
    private readonly bool _ownsTransport;
    private readonly string? _displayName;
    private readonly object _sync = new();
    private readonly Dictionary<string, SIPServerUserAgent> _ringing = new();
    private TaskCompletionSource<bool>? _dialling;
    private SIPRequest? _invite;
    private IPEndPoint? _inviteDestination;
    private string _password = string.Empty;
    private VoIPMediaSession? _media;
    private string? _callId;
    private string _localParty = string.Empty;
    private string _remoteParty = string.Empty;
    private string _remoteTarget = string.Empty;
    private string _user = string.Empty;
    private int _cseq;
    private bool _remoteHold;

    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool ownsTransport, string? displayName)
    {
        (_transport, _outboundProxy, _ownsTransport, _displayName) = (transport, outboundProxy, ownsTransport, displayName);
        transport.SIPTransportRequestReceived += OnRequest;
        transport.SIPTransportResponseReceived += OnResponse;
    }

    public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallAnswered;
    public event Action<SIPUserAgent, string, SIPResponse>? ClientCallFailed;
    public event Action<SIPRequest>? OnCallHungup;
    public event Action<SIPServerUserAgent, SIPRequest>? ServerCallCancelled;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;

    public bool IsCalling => _dialling is not null;
    public bool IsCallActive { get; private set; }
    public bool IsOnLocalHold { get; private set; }

    /// <summary>False when the call is refused, hung up while dialling, or not answered within ringTimeout seconds.</summary>
    public async Task<bool> Call(string destination, string user, string password, VoIPMediaSession? mediaSession, int ringTimeout)
    {
        var dialling = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            var uri = new SIPURI(destination);
            (_dialling, _user, _password, _media, _cseq) = (dialling, user, password, mediaSession, 0);
            _inviteDestination = _outboundProxy?.GetIPEndPoint() ?? uri.ToIPEndPoint();
            _callId = Guid.NewGuid().ToString("N");
            var name = _displayName is null ? string.Empty : $"\"{_displayName}\" ";
            _localParty = $"{name}<sip:{user}@{uri.Host.Split(':')[0]}>;tag={Guid.NewGuid().ToString("N")[..10]}";
            (_remoteParty, _remoteTarget) = ($"<{destination}>", destination);
            SendInvite(null);
        }

        if (await Task.WhenAny(dialling.Task, Task.Delay(TimeSpan.FromSeconds(ringTimeout))) != dialling.Task)
        {
            Hangup();
        }

        return await dialling.Task;
    }

    public SIPServerUserAgent AcceptCall(SIPRequest request)
    {
        lock (_sync)
        {
            return _ringing[request.Header.CallId] = new SIPServerUserAgent(this, _transport, request);
        }
    }

    /// <summary>Answers a ringing call with 200 and the SDP answer, and makes it the running call.</summary>
    public Task<bool> Answer(SIPServerUserAgent call, VoIPMediaSession? mediaSession, IPAddress address)
    {
        lock (_sync)
        {
            var invite = call.Invite;
            if (!Forget(call))
            {
                return Task.FromResult(false);
            }

            var source = invite.RemoteSIPEndPoint!.GetIPEndPoint();
            (_media, _callId, _cseq, _remoteHold) = (mediaSession, invite.Header.CallId, 0, false);
            _user = new SIPFromHeader(invite.Header.To!).FromURI.User;
            (_localParty, _remoteParty) = ($"{invite.Header.To};tag={call.Tag}", invite.Header["From"]!);
            _remoteTarget = invite.Header.ContactURI!;
            var local = address.Equals(IPAddress.Any) ? SIPTransport.LocalIPAddressToward(source) : address;
            call.Respond(200, "OK", _media?.CreateAnswer(invite.Body, local) ?? string.Empty, $"<sip:{_user}@{_transport.LocalAddressToward(source)}>");
            IsCallActive = true;
            _media?.Start();
            return Task.FromResult(true);
        }
    }

    /// <summary>BYE on a running call, CANCEL while dialling.</summary>
    public void Hangup()
    {
        lock (_sync)
        {
            if (_dialling is not null)
            {
                if (_invite is not null)
                {
                    _transport.Send(_inviteDestination!, HopRequest("CANCEL", _invite.Header.To!));
                }

                _dialling.TrySetResult(false);
                _dialling = null;
            }
            else if (IsCallActive)
            {
                SendInDialog("BYE", ++_cseq);
                IsCallActive = IsOnLocalHold = false;
            }
        }
    }

    public void PutOnHold() => Reinvite(true);

    public void TakeOffHold() => Reinvite(false);

    public Task SendDtmf(byte tone) => _media?.SendDtmf(tone) ?? Task.CompletedTask;

    public void Close()
    {
        Hangup();
        _transport.SIPTransportRequestReceived -= OnRequest;
        _transport.SIPTransportResponseReceived -= OnResponse;
        if (_ownsTransport)
        {
            _transport.Shutdown();
        }
    }

    /// <summary>False when the call was already answered, refused or cancelled.</summary>
    internal bool Forget(SIPServerUserAgent call)
    {
        lock (_sync)
        {
            return _ringing.GetValueOrDefault(call.Invite.Header.CallId) == call && _ringing.Remove(call.Invite.Header.CallId);
        }
    }

    private void Reinvite(bool hold)
    {
        lock (_sync)
        {
            IsOnLocalHold = hold;
            var target = new SIPURI(_remoteTarget).ToIPEndPoint();
            SendInDialog("INVITE", ++_cseq, _media?.CreateOffer(SIPTransport.LocalIPAddressToward(target), hold ? "sendonly" : "sendrecv"));
        }
    }

    private void SendInvite(SIPResponse? challenge)
    {
        _invite = _transport.CreateRequest(_inviteDestination!, "INVITE", _remoteTarget, _localParty, _remoteParty, _callId!, ++_cseq, _user);
        if (challenge is not null)
        {
            _invite.Header.Fields.Add(SIPDigest.Authorise(challenge, "INVITE", _remoteTarget, _user, _password));
        }

        _invite.Body = _media?.CreateOffer(SIPTransport.LocalIPAddressToward(_inviteDestination!)) ?? string.Empty;
        _transport.Send(_inviteDestination!, _invite);
    }

    /// <summary>A CANCEL, or the ACK of a final error, for the INVITE being dialled: same hop and branch.</summary>
    private SIPRequest HopRequest(string method, string to)
    {
        var request = new SIPRequest(method, _invite!.URI);
        request.Header.Add("Via", _invite.Header["Via"]).Add("Max-Forwards", 70).Add("From", _localParty).Add("To", to)
            .Add("Call-ID", _callId).Add("CSeq", $"{_invite.Header.CSeq} {method}");
        return request;
    }

    private void SendInDialog(string method, int cseq, string? body = null)
    {
        var target = new SIPURI(_remoteTarget).ToIPEndPoint();
        var request = _transport.CreateRequest(target, method, _remoteTarget, _localParty, _remoteParty, _callId!, cseq, method == "INVITE" ? _user : null);
        request.Body = body ?? string.Empty;
        _transport.Send(target, request);
    }

    private void OnResponse(SIPResponse response)
    {
        lock (_sync)
        {
            var status = response.Status;
            if (response.Header.CallId != _callId || response.Header.CSeqMethod != "INVITE")
            {
                return;
            }

            if (_invite is null || response.Header.CSeq != _invite.Header.CSeq)
            {
                // The answer to a re-INVITE, or a repeated 200.
                if (status is >= 200 and < 300)
                {
                    SendInDialog("ACK", response.Header.CSeq);
                }
            }
            else if (status < 200)
            {
                if (_dialling is not null)
                {
                    (status == 100 ? ClientCallTrying : ClientCallRinging)?.Invoke(this, response);
                }
            }
            else if (status >= 300)
            {
                _transport.Send(_inviteDestination!, HopRequest("ACK", response.Header.To!));
                var dialling = _dialling;
                if (status is 401 or 407 && dialling is not null && !_invite.Header.Fields.Any(f => f.Name.EndsWith("Authorization")))
                {
                    SendInvite(response);
                    return;
                }

                (_invite, _dialling) = (null, null);
                if (dialling is not null)
                {
                    ClientCallFailed?.Invoke(this, response.ReasonPhrase, response);
                    dialling.TrySetResult(false);
                }
            }
            else
            {
                var dialling = _dialling;
                (_invite, _dialling, _remoteParty) = (null, null, response.Header.To!);
                _remoteTarget = response.Header.ContactURI ?? _remoteTarget;
                SendInDialog("ACK", response.Header.CSeq);
                if (dialling is null)
                {
                    // Answered after it was hung up.
                    SendInDialog("BYE", ++_cseq);
                    return;
                }

                IsCallActive = true;
                IsOnLocalHold = _remoteHold = false;
                _media?.SetRemoteDescription(response.Body);
                _media?.Start();
                ClientCallAnswered?.Invoke(this, response);
                dialling.TrySetResult(true);
            }
        }
    }

    private void OnRequest(SIPRequest request)
    {
        lock (_sync)
        {
            var callId = request.Header.CallId;
            var inCall = IsCallActive && callId == _callId;
            if (request.Method == "CANCEL" && _ringing.GetValueOrDefault(callId) is { } cancelled)
            {
                _transport.Send(request, request.CreateResponse(200, "OK"));
                cancelled.Refuse(487, "Request Terminated");
                ServerCallCancelled?.Invoke(cancelled, request);
            }
            else if (request.Method == "BYE" && inCall)
            {
                _transport.Send(request, request.CreateResponse(200, "OK"));
                IsCallActive = IsOnLocalHold = false;
                OnCallHungup?.Invoke(request);
            }
            else if (request.Method == "INVITE" && SIPHeader.HasTag(request.Header.To))
            {
                if (inCall)
                {
                    OnReinvite(request);
                }
            }
            else if (request.Method == "INVITE" && !_ringing.ContainsKey(callId) && callId != _callId)
            {
                OnIncomingCall?.Invoke(this, request);
            }
        }
    }

    /// <summary>The far end holds the call when it offers sendonly or inactive, and takes it off with sendrecv.</summary>
    private void OnReinvite(SIPRequest request)
    {
        var source = request.RemoteSIPEndPoint!.GetIPEndPoint();
        var response = request.CreateResponse(200, "OK");
        response.Header.Add("Contact", $"<sip:{_user}@{_transport.LocalAddressToward(source)}>");
        response.Body = _media?.CreateAnswer(request.Body, SIPTransport.LocalIPAddressToward(source)) ?? string.Empty;
        _transport.Send(request, response);
        var held = VoIPMediaSession.Direction(request.Body) is "sendonly" or "inactive";
        if (held != _remoteHold)
        {
            _remoteHold = held;
            (held ? RemotePutOnHold : RemoteTookOffHold)?.Invoke();
        }
    }
}
