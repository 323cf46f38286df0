/*
 * Adds the Mash commands to the serial text transport. Each MashValue is serialised to JSON, put
 * after the command and a space, and sent through the base class's TransactAsync, so it shares the
 * command lock, the timeout and the failure count.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Parameters;
using RJCP.IO.Ports;

namespace CfpLibrary.Hosting;

/// <summary>
/// The text transport plus the Mash commands: the command followed by its MashValue as JSON, on
/// one line.
/// </summary>
public class DorrivioMashSerialTransport : DorrivioSerialTransport
{
    /// <summary>
    /// Null fields are left out, so a MashValue with only module and path sends just those two.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public DorrivioMashSerialTransport(string name, SerialPortStream port) : base(name, port)
    {
    }

    /// <summary>
    /// The direction is not sent, so a Mash line is the same for a read and a write.
    /// </summary>
    public override Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue) =>
        SendMashAsync<T>(command, JsonSerializer.Serialize(mashValue, JsonOptions));

    /// <summary>
    /// An Integer value goes as a number.
    /// </summary>
    public override Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue, ParameterType type)
    {
        if (type != ParameterType.Integer)
        {
            return SendCommandAsync<T>(direction, command, mashValue);
        }

        // Text that does not parse leaves value null, so it is dropped from the JSON: "12" goes as
        // 12, and "abc" is not sent at all.
        var intValue = new MashValueInt
        {
            module = mashValue.module,
            path = mashValue.path,
            value = int.TryParse(mashValue.value, out var number) ? number : null,
            command = mashValue.command
        };
        return SendMashAsync<T>(command, JsonSerializer.Serialize(intValue, JsonOptions));
    }

    /// <summary>
    /// The answer text is cast to T, which throws InvalidCastException unless T is string or a type
    /// string converts to.
    /// </summary>
    private async Task<T> SendMashAsync<T>(string command, string json) where T : class =>
        (T)(object)await TransactAsync(command, command + " " + json);
}
