/*
 * Implements ITransport for a UDP endpoint by holding the endpoint and an unbound UdpClient. Every
 * SendCommandAsync overload throws NotSupportedException, and CommsHasFailed is always false.
 */
using System.Net;
using System.Net.Sockets;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Parameters;

namespace CfpLibrary.Hosting;

public class UdpTransport : ITransport
{
    private IPEndPoint _endpoint;
    private readonly UdpClient _client;

    public UdpTransport(IPAddress address, int udpPort)
    {
        _endpoint = new IPEndPoint(address, udpPort);
        _client = new UdpClient();
    }
    public void Dispose()
    {
        // Only the UdpClient needs releasing; the endpoint holds no resources.
        _client.Dispose();
    }

    public Task<string> SendCommandAsync(CommandDirection direction, string command)
    {
        throw new NotSupportedException();
    }

    public Task<string> SendCommandAsync(CommandDirection direction, string command, string parameter)
    {
        throw new NotSupportedException();
    }

    public Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue) where T : class
    {
        throw new NotSupportedException();
    }

    public Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue,
        ParameterType type) where T : class
    {
        throw new NotSupportedException();
    }

    public bool CommsHasFailed => false;

    /// <summary>
    /// The name is "UDP" followed by the endpoint's address:port text, so an endpoint on port 5000
    /// gives a name ending ":5000".
    /// </summary>
    public string Name => "UDP" + _endpoint?.ToString();

    public bool EnableTrace { get; set; }
}
