/*
 * Runs the helper as a line protocol over standard input and output. Each input line is a JSON
 * object with a method and optional params, and each reply or event is written as one JSON object
 * per line. RunAsync announces ready, then parses and dispatches commands to SipEngine one at a
 * time, awaiting each before reading the next line. The engine's events come back through the same
 * Emit, and end of input shuts the engine down.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorroNo;

internal sealed class SipHelperApp
{
    private readonly SipEngine _engine;
    /// <summary>
    /// CamelCase applies in both directions, to outgoing names and to the params keys read into the
    /// command classes, so params must use phone rather than Phone.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public SipHelperApp()
    {
        _engine = new SipEngine(Emit);
    }

    public async Task RunAsync()
    {
        Emit(new { type = "ready" });

        while (true)
        {
            var line = await Console.In.ReadLineAsync();

            // Null means standard input has closed; the loop ends and the engine shuts down, which
            // does nothing if a shutdown command already ran.
            if (line is null)
            {
                break;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                // A line without a string method property throws here and is reported as an error,
                // and the loop reads on.
                var method = root.GetProperty("method").GetString();
                var parameters = root.TryGetProperty("params", out var parametersElement)
                    ? parametersElement
                    : default;

                await HandleCommandAsync(method, parameters);
            }
            catch (Exception exception)
            {
                Emit(new { type = "error", message = exception.Message });
            }
        }

        await _engine.ShutdownAsync();
    }

    private async Task HandleCommandAsync(string? method, JsonElement parameters)
    {
        switch (method)
        {
            case "register":
                await _engine.RegisterAsync(Deserialize<RegisterCommand>(parameters));
                break;
            case "unregister":
                await _engine.UnregisterAsync();
                break;
            case "call":
                await _engine.CallAsync(Deserialize<CallCommand>(parameters));
                break;
            case "answer":
                await _engine.AnswerAsync();
                break;
            case "reject":
                await _engine.RejectAsync();
                break;
            case "hangup":
                await _engine.HangupAsync();
                break;
            case "toggleMute":
                await _engine.ToggleMuteAsync();
                break;
            case "toggleHold":
                await _engine.ToggleHoldAsync();
                break;
            case "sendDtmf":
                await _engine.SendDtmfAsync(Deserialize<DtmfCommand>(parameters));
                break;
            case "shutdown":
                await _engine.ShutdownAsync();
                break;
            default:
                Emit(new { type = "error", message = $"Unknown method: {method}" });
                break;
        }
    }

    private T Deserialize<T>(JsonElement element) where T : new()
    {
        // A missing params key leaves a default element of kind Undefined. That and JSON null both
        // yield a command with default values, which the engine treats as missing input.
        if (element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
        {
            return new T();
        }

        return JsonSerializer.Deserialize<T>(element.GetRawText(), _jsonOptions) ?? new T();
    }

    private void Emit(object payload)
    {
        Console.WriteLine(JsonSerializer.Serialize(payload, _jsonOptions));
    }
}
