// Stand-in for the SIP layer of the SIP library that SipEngine was written against, which no
// registry here serves: messages, endpoints and digest credentials over one UDP channel.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

/// <summary>
/// Only UDP is defined here, while the library's enum also names tcp, tls and other transports.
/// </summary>
public enum SIPProtocolsEnum { udp }

/// <summary>
/// Only three status codes exist in this stub, while the library's enum names many more.
/// </summary>
public enum SIPResponseStatusCodesEnum { Trying = 100, Ringing = 180, BusyHere = 486 }

public sealed class SIPEndPoint(SIPProtocolsEnum protocol, IPAddress address, int port)
{
    public SIPEndPoint(IPEndPoint endPoint) : this(SIPProtocolsEnum.udp, endPoint.Address, endPoint.Port) { }

    public IPEndPoint GetIPEndPoint() => new(address, port);

    public override string ToString() => $"{protocol}:{address}:{port}";

    /// <summary>Reads back the form of ToString, such as "udp:127.0.0.1:5060".</summary>
    public static SIPEndPoint ParseSIPEndPoint(string text)
    {
        var parts = text.Split(':');
        // Splitting on every colon reads only IPv4 text, while the library also parses bracketed
        // IPv6 addresses.
        return new(Enum.Parse<SIPProtocolsEnum>(parts[0]), IPAddress.Parse(parts[1]), int.Parse(parts[2]));
    }
}

/// <summary>A SIP URI such as sip:1001@127.0.0.1:5060;transport=udp.</summary>
public sealed class SIPURI(string text)
{
    private readonly Match _match = Regex.Match(text.Trim(), @"^sips?:(?:([^@;]*)@)?([^;>?]+)");

    public string User => _match.Groups[1].Value;
    /// <summary>Host with its port, if the URI names one.</summary>
    public string Host => _match.Groups[2].Value;

    public IPEndPoint ToIPEndPoint()
    {
        var colon = Host.LastIndexOf(':');
        var host = colon < 0 ? Host : Host[..colon];
        var address = IPAddress.TryParse(host, out var parsed)
            ? parsed
            : Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        return new IPEndPoint(address, colon < 0 ? 5060 : int.Parse(Host[(colon + 1)..]));
    }
}

/// <summary>A From or To value: an optional display name, a URI and parameters such as tag.</summary>
public sealed class SIPFromHeader(string text)
{
    public string? FromName => text.IndexOf('<') > 0 ? text[..text.IndexOf('<')].Trim() : null;
    public SIPURI FromURI => new(text.Contains('<') ? text[(text.IndexOf('<') + 1)..text.IndexOf('>')] : text.Split(';')[0]);

    public override string ToString() => text;
}

/// <summary>Header fields in the order they came, looked up by name without case.</summary>
public sealed class SIPHeader
{
    public List<(string Name, string Value)> Fields { get; } = new();

    public string? this[string name] => Fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    public SIPFromHeader? From => this["From"] is { } from ? new SIPFromHeader(from) : null;
    public string? To => this["To"];
    public string CallId => this["Call-ID"] ?? string.Empty;
    public int CSeq => int.Parse(this["CSeq"]!.Trim().Split(' ')[0]);
    public string CSeqMethod => this["CSeq"]!.Trim().Split(' ')[^1];
    public string? ContactURI => this["Contact"] is { } contact ? Regex.Match(contact, @"sips?:[^>;\s]+").Value : null;

    public SIPHeader Add(string name, object? value)
    {
        Fields.Add((name, value?.ToString() ?? string.Empty));
        return this;
    }

    public static bool HasTag(string? value) => value?.Contains(";tag=") == true;
}

public abstract class SIPMessage
{
    public SIPHeader Header { get; } = new();
    public string Body { get; set; } = string.Empty;
    public SIPEndPoint? RemoteSIPEndPoint { get; set; }

    protected abstract string FirstLine { get; }

    public override string ToString()
    {
        var text = new StringBuilder(FirstLine).Append("\r\n");
        foreach (var (name, value) in Header.Fields)
        {
            text.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        if (Body.Length > 0)
        {
            // Any body is marked application/sdp whatever it holds, while the library writes the
            // message's own content type.
            text.Append("Content-Type: application/sdp\r\n");
        }

        return text.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(Body)).Append("\r\n\r\n").Append(Body).ToString();
    }

    /// <summary>Null for anything that is not a SIP message, such as a keep-alive CRLF.</summary>
    internal static SIPMessage? Parse(byte[] data, SIPEndPoint remote)
    {
        var text = Encoding.UTF8.GetString(data);
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var lines = (split < 0 ? text : text[..split]).Split("\r\n");
        var first = lines[0].Split(' ', 3);
        if (first.Length < 3)
        {
            return null;
        }

        SIPMessage message = first[0] == "SIP/2.0"
            ? new SIPResponse(int.Parse(first[1]), first[2])
            : new SIPRequest(first[0], first[1]);
        foreach (var line in lines.Skip(1).Where(l => l.Contains(':')))
        {
            var colon = line.IndexOf(':');
            message.Header.Add(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }

        message.Body = split < 0 ? string.Empty : text[(split + 4)..];
        message.RemoteSIPEndPoint = remote;
        return message;
    }
}

public sealed class SIPRequest(string method, string uri) : SIPMessage
{
    public string Method => method;
    public string URI => uri;

    protected override string FirstLine => $"{Method} {URI} SIP/2.0";

    /// <summary>A response that copies what identifies the transaction, with a To tag where given.</summary>
    public SIPResponse CreateResponse(int status, string reason, string? toTag = null)
    {
        var response = new SIPResponse(status, reason);
        foreach (var field in Header.Fields.Where(f => f.Name is "Via" or "From" or "Call-ID" or "CSeq"))
        {
            response.Header.Add(field.Name, field.Value);
        }

        var to = Header.To ?? string.Empty;
        response.Header.Add("To", toTag is null || SIPHeader.HasTag(to) ? to : $"{to};tag={toTag}");
        return response;
    }
}

public sealed class SIPResponse(int status, string reason) : SIPMessage
{
    public int Status => status;
    public string ReasonPhrase => reason;

    protected override string FirstLine => $"SIP/2.0 {Status} {ReasonPhrase}";
}

/// <summary>Credentials for a 401 or 407 challenge: MD5 digest of RFC 2617, without qop.</summary>
internal static class SIPDigest
{
    public static (string Name, string Value) Authorise(SIPResponse challenge, string method, string uri, string user, string password)
    {
        var proxy = challenge.Status == 407;
        var text = challenge.Header[proxy ? "Proxy-Authenticate" : "WWW-Authenticate"] ?? string.Empty;
        string Get(string name) => Regex.Match(text, $@"\b{name}=""?([^"",]*)", RegexOptions.IgnoreCase).Groups[1].Value;
        var (realm, nonce, opaque) = (Get("realm"), Get("nonce"), Get("opaque"));
        var response = Md5($"{Md5($"{user}:{realm}:{password}")}:{nonce}:{Md5($"{method}:{uri}")}");
        var value = $"Digest username=\"{user}\",realm=\"{realm}\",nonce=\"{nonce}\",uri=\"{uri}\",algorithm=MD5,response=\"{response}\"";
        return (proxy ? "Proxy-Authorization" : "Authorization", opaque.Length == 0 ? value : $"{value},opaque=\"{opaque}\"");
    }

    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}

/// <summary>A UDP socket for SIP; port 0 lets the OS choose one.</summary>
public sealed class SIPUDPChannel
{
    internal readonly Socket Socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    /// <summary>
    /// useDualMode is ignored and the socket is IPv4 only, while the library uses it to ask for a
    /// dual-mode socket that also takes IPv6.
    /// </summary>
    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode) => Socket.Bind(endPoint);

    public SIPEndPoint ListeningSIPEndPoint => new((IPEndPoint)Socket.LocalEndPoint!);
}

/// <summary>Sends SIP over its channel and hands every message received to the agents that use it.</summary>
public sealed class SIPTransport
{
    private SIPUDPChannel? _channel;

    internal event Action<SIPRequest>? SIPTransportRequestReceived;
    internal event Action<SIPResponse>? SIPTransportResponseReceived;

    public void AddSIPChannel(SIPUDPChannel channel)
    {
        _channel = channel;
        // A background thread, so it never keeps the process alive.
        new Thread(() => Receive(channel)) { IsBackground = true }.Start();
    }

    private void Receive(SIPUDPChannel channel)
    {
        var buffer = new byte[65535];
        while (true)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int length;
            try
            {
                length = channel.Socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset)
            {
                continue;
            }
            catch
            {
                return;
            }

            try
            {
                var message = SIPMessage.Parse(buffer[..length], new SIPEndPoint((IPEndPoint)from));
                if (message is SIPRequest request)
                {
                    SIPTransportRequestReceived?.Invoke(request);
                }
                else if (message is SIPResponse response)
                {
                    SIPTransportResponseReceived?.Invoke(response);
                }
            }
            catch
            {
                // A message that cannot be read or handled is dropped.
            }
        }
    }

    /// <summary>The address and port toward the destination that a Via or Contact names.</summary>
    internal string LocalAddressToward(IPEndPoint destination) =>
        $"{LocalIPAddressToward(destination)}:{_channel!.ListeningSIPEndPoint.GetIPEndPoint().Port}";

    internal static IPAddress LocalIPAddressToward(IPEndPoint destination)
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(destination);
        return ((IPEndPoint)probe.LocalEndPoint!).Address;
    }

    /// <summary>A request outside or inside a dialog, with a Contact for the user where one is named.</summary>
    internal SIPRequest CreateRequest(IPEndPoint destination, string method, string uri, string from, string to, string callId, int cseq, string? contactUser = null)
    {
        var local = LocalAddressToward(destination);
        var request = new SIPRequest(method, uri);
        request.Header.Add("Via", $"SIP/2.0/UDP {local};rport;branch=z9hG4bK{Guid.NewGuid():N}")
            .Add("Max-Forwards", 70).Add("From", from).Add("To", to).Add("Call-ID", callId).Add("CSeq", $"{cseq} {method}");
        if (contactUser is not null)
        {
            request.Header.Add("Contact", $"<sip:{contactUser}@{local}>");
        }

        return request;
    }

    internal void Send(IPEndPoint destination, SIPMessage message) =>
        _channel?.Socket.SendTo(Encoding.UTF8.GetBytes(message.ToString()), destination);

    /// <summary>Responses go back to where their request came from.</summary>
    internal void Send(SIPRequest request, SIPResponse response) => Send(request.RemoteSIPEndPoint!.GetIPEndPoint(), response);

    /// <summary>
    /// localEndPoint is ignored because only one channel is kept, and the send finishes before a
    /// completed task returns; the library uses that end point to choose among its channels.
    /// </summary>
    public Task SendRawAsync(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, byte[] data)
    {
        _channel?.Socket.SendTo(data, remoteEndPoint.GetIPEndPoint());
        return Task.CompletedTask;
    }

    public void Shutdown()
    {
        _channel?.Socket.Close();
        _channel = null;
    }
}
