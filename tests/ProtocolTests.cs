/*
 * Tests the helper end to end. One test runs the built SipHelper.dll as a child process and drives
 * its line protocol through stdin and stdout. The others drive a Peer's engine directly. The DTMF
 * test acts as the server itself with two loopback UDP sockets: it answers each SIP request with a
 * 200 built from the request's own headers, then reads the RTP that comes back.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace TorroNo.Tests;

public sealed class ProtocolTests
{
    [Fact]
    public void BadLinesGiveErrorsAndClosingStdinEndsTheProcess()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SipHelper.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using var helper = Process.Start(start)!;
        // The helper announces itself before it reads any input, so the first line is read before
        // anything is written.
        Assert.Equal("""{"type":"ready"}""", helper.StandardOutput.ReadLine());

        helper.StandardInput.WriteLine("not json");
        helper.StandardInput.WriteLine("""{"params":{}}""");
        helper.StandardInput.WriteLine("""{"method":"dance"}""");
        // shutdown writes nothing and does not stop the reading: the following line still gets its
        // error, and only closing stdin ends the process.
        helper.StandardInput.WriteLine("""{"method":"shutdown"}""");
        helper.StandardInput.WriteLine("""{"method":"fly"}""");
        helper.StandardInput.Close();

        var lines = helper.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(helper.WaitForExit(10000));
        // Five lines go in and four errors come out: the one for bad JSON, the one for a line with
        // no method, dance, and fly.
        Assert.Equal(4, lines.Length);
        Assert.All(lines, line => Assert.StartsWith("""{"type":"error","message":""", line));
        Assert.Contains("Unknown method: dance", lines[2]);
        Assert.Contains("Unknown method: fly", lines[3]);
    }

    [Fact]
    public async Task RegisterRefusesWhatTheEngineChecksItself()
    {
        var peer = new Peer();
        var account = Peer.Account("1001");
        account.Transport = "TCP";
        await peer.Engine.RegisterAsync(account);
        Assert.Contains("only UDP", peer.Failure("registration"));

        // Port 0 counts as a missing parameter, not as an unreachable server.
        await peer.Engine.RegisterAsync(Peer.Account("1001", port: 0));
        Assert.Equal("Missing SIP registration parameters.", peer.Failure("registration"));
    }

    /// <summary>The test plays the server: 200 to REGISTER, 200 with an SDP naming its RTP socket to INVITE.</summary>
    [Fact]
    public async Task DtmfGoesOutAsTelephoneEvents()
    {
        // Binding to port 0 lets the system pick free loopback ports, and they are read back just
        // below.
        using var sip = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var rtp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var sipPort = ((IPEndPoint)sip.Client.LocalEndPoint!).Port;
        var rtpPort = ((IPEndPoint)rtp.Client.LocalEndPoint!).Port;

        async Task Answer(string extra = "", string body = "")
        {
            var received = await sip.ReceiveAsync();
            var request = Encoding.UTF8.GetString(received.Buffer);
            // The reply reuses the request's Via, From, To, Call-ID and CSeq so that it matches
            // that request, and appends ;tag=far to To, so that, for example, "To: <sip:2000@...>"
            // becomes "To: <sip:2000@...>;tag=far".
            var copied = request.Split("\r\n").Where(l => Regex.IsMatch(l, "^(Via|From|To|Call-ID|CSeq):")).Select(l => l.StartsWith("To:") ? l + ";tag=far" : l);
            var response = $"SIP/2.0 200 OK\r\n{string.Join("\r\n", copied)}\r\n{extra}Content-Length: {body.Length}\r\n\r\n{body}";
            await sip.SendAsync(Encoding.UTF8.GetBytes(response), received.RemoteEndPoint);
        }

        var peer = new Peer();
        await peer.Engine.RegisterAsync(Peer.Account("1001", sipPort));
        await Answer();
        peer.Next("registration", "ok");
        await peer.Call("2000");
        // The Contact gives the target for the ACK and any later request, and the SDP points the
        // engine's audio at the rtp socket.
        await Answer($"Contact: <sip:2000@127.0.0.1:{sipPort}>\r\nContent-Type: application/sdp\r\n",
            $"v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio {rtpPort} RTP/AVP 0 101\r\na=sendrecv\r\n");
        peer.Next("call", "connected");

        // Each digit goes out as several telephone-event packets carrying the same code, and x
        // gives none, so the codes reduce to 1 and 11 (the RFC 4733 code for #).
        await peer.Engine.SendDtmfAsync(new DtmfCommand { Digits = "1#x" });
        var codes = new List<int>();
        IPEndPoint? from = null;
        // The loop below ends only when no packet arrives for one second and Receive throws.
        rtp.Client.ReceiveTimeout = 1000;
        try
        {
            while (true)
            {
                var packet = rtp.Receive(ref from);
                if ((packet[1] & 0x7F) == 101)
                {
                    codes.Add(packet[12]);
                }
            }
        }
        catch (SocketException)
        {
            // Nothing more came.
        }

        // Distinct keeps the first occurrences in order, so this also checks that 1 went out
        // before #.
        Assert.Equal([1, 11], codes.Distinct());
    }
}
