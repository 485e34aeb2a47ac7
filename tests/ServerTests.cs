/*
 * Runs real SipEngine instances against the shared kamailio fixture and checks the events each
 * engine reports for registration, calling, rejection, busy, refusals and hold. Each test
 * registers its own block of numbers, such as 11xx or 12xx, so registrations from different tests
 * cannot answer each other's calls. Every check reads events in order through Peer.Next, so each
 * expected event must come after the one checked before it on that peer.
 */
using Xunit;

namespace TorroNo.Tests;

/// <summary>Engines registered as different numbers, with kamailio between them.</summary>
[Collection("kamailio")]
public sealed class ServerTests
{
    [Fact]
    public async Task RegisterWithGoodAndWrongPassword()
    {
        var peer = new Peer();
        await peer.Engine.RegisterAsync(Peer.Account("1001"));
        // Progress has to be read before ok, because Next only searches past the last event it
        // returned.
        peer.Next("registration", "progress");
        peer.Next("registration", "ok");

        // The same engine registers again with a bad password, and the failure text is expected to
        // carry the server's 401 status.
        await peer.Engine.RegisterAsync(Peer.Account("1001", password: "wrong"));
        peer.Next("registration", "progress");
        Assert.Contains("401", peer.Failure("registration"));
    }

    [Fact]
    public async Task CallAnsweredAndHungUp()
    {
        var a = await Peer.RegisteredAs("1101");
        var b = await Peer.RegisteredAs("1102");

        await a.Call("1102");
        a.Next("call", "outgoingInit");
        a.Next("call", "outgoingProgress");
        a.Next("call", "outgoingRinging");
        // The callee's incoming event carries the caller's number as remoteNumber.
        Assert.Equal("1101", b.Next("call", "incomingReceived").GetProperty("remoteNumber").GetString());

        await b.Engine.AnswerAsync();
        b.Next("call", "connecting");
        // These error events are matched on the message text before any colon, so extra device
        // detail after the colon does not matter.
        b.Next("error", "Microphone error");
        b.Next("error", "Speaker error");
        a.Next("call", "connected");
        // A second call while one is connected is refused as an error event, not as a call
        // failure.
        await a.Call("1102");
        a.Next("error", "A call is already in progress.");

        await b.Engine.HangupAsync();
        b.Next("call", "ended");
        a.Next("call", "ended");
    }

    [Fact]
    public async Task RejectBusyAndCancel()
    {
        var a = await Peer.RegisteredAs("1201");
        var b = await Peer.RegisteredAs("1202");
        var c = await Peer.RegisteredAs("1203");

        await a.Call("1202");
        b.Next("call", "incomingReceived");
        await b.Engine.RejectAsync();
        b.Next("call", "ended");
        // The caller sees the rejection as a failed call whose error is Declined.
        Assert.Equal("Declined", a.Failure("call"));

        await a.Call("1202");
        b.Next("call", "incomingReceived");
        // B is still ringing from A, so a third caller is turned away as Busy.
        await c.Call("1202");
        Assert.Equal("Busy", c.Failure("call"));

        // Hanging up an unanswered outgoing call ends it on both sides.
        await a.Engine.HangupAsync();
        a.Next("call", "ended");
        b.Next("call", "ended");
    }

    [Fact]
    public async Task CallRefusals()
    {
        var a = new Peer();
        await a.Call("1302");
        Assert.Equal("SIP is not registered.", a.Failure("call"));

        a = await Peer.RegisteredAs("1301");
        // A number made only of whitespace counts as missing.
        await a.Call(" ");
        Assert.Equal("Missing destination number.", a.Failure("call"));

        await a.Call("1399");
        Assert.Equal("Not Found", a.Failure("call"));

        var b = await Peer.RegisteredAs("1302");
        // Both unregistering and shutting down are expected to leave the number unreachable, so
        // later calls to it fail as Not Found.
        await b.Engine.UnregisterAsync();
        b.Next("registration", "cleared");
        var c = await Peer.RegisteredAs("1303");
        await c.Engine.ShutdownAsync();
        await a.Call("1302");
        Assert.Equal("Not Found", a.Failure("call"));
        await a.Call("1303");
        Assert.Equal("Not Found", a.Failure("call"));
    }

    [Fact]
    public async Task HoldShowsOnBothSides()
    {
        var a = await Peer.RegisteredAs("1401");
        var b = await Peer.RegisteredAs("1402");
        await a.Call("1402");
        b.Next("call", "incomingReceived");
        await b.Engine.AnswerAsync();
        a.Next("call", "connected");

        // The first toggle holds the call and the second resumes it, and each change is reported
        // on both sides.
        await a.Engine.ToggleHoldAsync();
        a.Next("call", "held");
        b.Next("call", "held");
        await a.Engine.ToggleHoldAsync();
        a.Next("call", "connected");
        b.Next("call", "connected");
    }
}
