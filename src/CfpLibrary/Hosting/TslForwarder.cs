/*
 * Relays each UDP packet received on port 1081, unchanged, to a single endpoint, running as a
 * hosted background service. The target is the TslForwardTo configuration value when that is set,
 * otherwise port 1081 on the IDU's address.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace CfpLibrary.Hosting;

public class TslForwarder : BackgroundService
{
    private const int TslPort = 1081;
    private readonly EpsilonSystem _system;
    private readonly string? _forwardTo;

    /// <summary>
    /// The socket binds to port 1081 when the service object is created, so construction throws if
    /// that port is already taken.
    /// </summary>
    private readonly UdpClient _udpReceiver = new(TslPort);
    private readonly UdpClient _udpTransmitter = new();

    public TslForwarder(EpsilonSystem system, IConfiguration configuration)
    {
        _system = system;
        _forwardTo = configuration["TslForwardTo"];
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Packets are sent to the same port number on the IDU's address, unless the setting
        // names another endpoint.
        var iduEndpoint = _forwardTo != null ? IPEndPoint.Parse(_forwardTo) : new IPEndPoint(_system.Idu.IpAddress, TslPort);
        Log.Information("TSLForwarder: Starting forwarding to {Endpoint}", iduEndpoint);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var rx = await _udpReceiver.ReceiveAsync(stoppingToken);
                Log.Debug("TSLForwarder: Forwarding packet length {Length} to {Endpoint}", rx.Buffer.Length, iduEndpoint);
                await _udpTransmitter.SendAsync(rx.Buffer, iduEndpoint, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation while receiving or sending ends the loop quietly.
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged, then the loop pauses 3 seconds before the next
                // receive instead of spinning on a repeated failure.
                Log.Error(ex, "Exception in TSL packet forwarder");
                await Task.Delay(3000, stoppingToken);
            }
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        _udpReceiver.Dispose();
        _udpTransmitter.Dispose();
    }
}
