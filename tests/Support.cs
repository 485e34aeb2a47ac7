/*
 * Wraps SipEngine so that every payload it emits is stored as a JsonElement in a list under a
 * lock, and tests read that list with Next. Next keeps a cursor, so tests consume events strictly
 * in order and skip any they don't ask for. The Kamailio fixture starts one server process for the
 * collection and kills it when the collection is disposed.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace TorroNo.Tests;

/// <summary>One engine joined to an event sink as SipHelperApp joins it to stdout.</summary>
internal sealed class Peer
{
    public const string Password = "torrono";
    private readonly List<JsonElement> _events = new();
    /// <summary>
    /// Index just after the last event Next returned; searches start here, so each event is
    /// returned at most once.
    /// </summary>
    private int _seen;

    /// <summary>
    /// The callback may run on engine threads, hence the lock; serializing to JsonElement lets
    /// tests read fields without knowing payload types.
    /// </summary>
    public Peer() => Engine = new SipEngine(payload =>
    {
        lock (_events)
        {
            _events.Add(JsonSerializer.SerializeToElement(payload));
        }
    });

    public SipEngine Engine { get; }

    public static RegisterCommand Account(string phone, int port = 5060, string password = Password) =>
        new() { Phone = phone, Password = password, Server = "127.0.0.1", Port = port, Transport = "UDP" };

    public static async Task<Peer> RegisteredAs(string phone)
    {
        var peer = new Peer();
        await peer.Engine.RegisterAsync(Account(phone));
        // Waits directly for ok, stepping over any progress event.
        peer.Next("registration", "ok");
        return peer;
    }

    public Task Call(string number) => Engine.CallAsync(new CallCommand { Number = number });

    public string? Failure(string type) => Next(type, "failed").GetProperty("error").GetString();

    /// <summary>The next event of this type and state after the last one returned, within ten seconds.</summary>
    public JsonElement Next(string type, string state)
    {
        // Polls every 20 ms until ten seconds have passed.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; Thread.Sleep(20))
        {
            lock (_events)
            {
                var index = _events.FindIndex(_seen, e => e.GetProperty("type").GetString() == type
                    && (e.TryGetProperty("state", out var s) ? s.GetString() : e.GetProperty("message").GetString()!.Split(':')[0]) == state);
                if (index >= 0)
                {
                    _seen = index + 1;
                    return _events[index];
                }
            }
        }

        lock (_events)
        {
            // Assert.Fail throws, so the return is never reached; the message lists every event
            // received so far.
            Assert.Fail($"No {type} {state} after event {_seen} of: {string.Join("\n", _events)}");
            return default;
        }
    }
}

/// <summary>Debian's kamailio with stubs/kamailio.cfg on udp:127.0.0.1:5060.</summary>
public sealed class Kamailio : IDisposable
{
    private readonly Process _process;

    public Kamailio()
    {
        // Walks four directories up from the test binary directory to reach the folder that holds
        // stubs.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        // Each run gets a new temporary directory for kamailio's runtime files.
        var runtime = Directory.CreateTempSubdirectory().FullName;
        _process = Process.Start("kamailio", $"-DD -f {root}/stubs/kamailio.cfg -Y {runtime}");
        // A fixed pause lets the server bind before the first test registers; readiness is not
        // checked.
        Thread.Sleep(1500);
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }
}

/// <summary>
/// Shares one Kamailio instance among all classes in the kamailio collection, which xUnit runs one
/// after another.
/// </summary>
[CollectionDefinition("kamailio")]
public sealed class KamailioCollection : ICollectionFixture<Kamailio>;
