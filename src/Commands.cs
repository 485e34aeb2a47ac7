/*
 * Parameter shapes for the register, call and DTMF commands, deserialized from the params object
 * of an input line and handed to SipEngine.
 */
using System.Text.Json.Serialization;

namespace TorroNo;

internal sealed class RegisterCommand
{
    public string? Phone { get; set; }
    public string? Password { get; set; }
    public string? Server { get; set; }
    public int Port { get; set; }
    public string? Transport { get; set; }
}

internal sealed class CallCommand
{
    public string? Number { get; set; }
}

internal sealed class DtmfCommand
{
    public string? Digits { get; set; }
}
