// Device stand-in: every subsystem runs on this when its serial port could not be had, as on any
// machine without the unit's hardware. It answers from what was written to it; nothing is
// pre-seeded.

using System.Collections.Concurrent;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Parameters;

namespace CfpLibrary.Emulation;

/// <summary>
/// A text write stores the parameter under the command, and a read returns what is stored under
/// command + parameter. A Mash CMER stores the value under module + path, where CGET and SGET
/// find it; other Mash commands are acknowledged.
/// </summary>
public class TransportEmulator : ITransport, ISubSystemEmulation
{
    private readonly ConcurrentDictionary<string, string> _values = new();

    public TransportEmulator(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public bool CommsHasFailed => false;

    public bool EnableTrace { get; set; }

    public Task<string> SendCommandAsync(CommandDirection direction, string command) =>
        SendCommandAsync(direction, command, "");

    public Task<string> SendCommandAsync(CommandDirection direction, string command, string parameter)
    {
        if (direction == CommandDirection.Write)
        {
            _values[command] = parameter;
            return Task.FromResult(parameter);
        }

        return Read(command + parameter);
    }

    public Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue) where T : class
    {
        var tag = mashValue.module + mashValue.path;
        var answer = command switch
        {
            "CMER" => _values[tag] = mashValue.value ?? "",
            "CGET" or "SGET" => _values.GetValueOrDefault(tag, ""),
            _ => ""
        };
        return Task.FromResult((T)(object)answer);
    }

    public Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue, ParameterType type) where T : class =>
        SendCommandAsync<T>(direction, command, mashValue);

    public Task<string> Read(string tag) => Task.FromResult(_values.GetValueOrDefault(tag, ""));

    public Task Write(string tag, string parameter)
    {
        _values[tag] = parameter;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }
}
