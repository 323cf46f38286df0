using CfpLibrary.DORRIVIO;
using CfpLibrary.Hardware;
using CfpLibrary.Parameters;

namespace CfpLibrary.Hosting;

/// <summary>
/// The transport of a slot with no module: it always reports failed comms, so the module reads as
/// absent, and every command throws.
/// </summary>
public class NullTransport : ITransport
{
    public NullTransport(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public bool CommsHasFailed => true;

    public bool EnableTrace { get; set; }

    public Task<string> SendCommandAsync(CommandDirection direction, string command) =>
        throw new CommsException($"{Name}: no module fitted");

    public Task<string> SendCommandAsync(CommandDirection direction, string command, string parameter) =>
        throw new CommsException($"{Name}: no module fitted");

    public Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue) where T : class =>
        throw new CommsException($"{Name}: no module fitted");

    public Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue, ParameterType type) where T : class =>
        throw new CommsException($"{Name}: no module fitted");

    public void Dispose()
    {
    }
}
