/*
 * Exercises EpsilonSystem end to end on the hardware manager, which runs on emulation where device
 * nodes are missing. The tests cover four cases: a saved setting surviving a new instance on the
 * same content root, and a tick rewriting a required receiver setting. They also check that a
 * late-found subsystem raises its comms alarm when it fails, and that TSL packets pass through the
 * forwarder byte for byte.
 */
using System.Net;
using System.Net.Sockets;
using CfpLibrary.Hardware;
using CfpLibrary.Hosting;
using Microsoft.Extensions.Configuration;

namespace CfpTests;

public class EpsilonSystemTests
{
    [Fact]
    public async Task SupervisorSettingPersistsAcrossRestart()
    {
        var contentRoot = TestContentRoot.Create();
        using (var system = new EpsilonSystem(new HardwareManager(), contentRoot))
        {
            system.SupervisorDevice.GetParameter("supunam").SetValue("Truck 4");
            // The tick stores the change before this instance is disposed and a second one loads
            // from the same content root.
            await system.DoPeriodicUpdate();
        }

        using var restarted = new EpsilonSystem(new HardwareManager(), contentRoot);
        Assert.Equal("Truck 4", restarted.SupervisorDevice.GetParameter("supunam").StringValue);
    }

    [Fact]
    public async Task TickWritesRequiredSettingsAndNextTickReadsThemBack()
    {
        using var system = new EpsilonSystem(new HardwareManager(), TestContentRoot.Create());
        await system.DoPeriodicUpdate();

        // Dual-pedestal mode needs diversity mode 5 on the receiver.
        var diversityMode = system.ReceiverDevice.GetParameter("divm");
        Assert.False(diversityMode.NeedsSaving);
        // The next tick sees "0" and must write "5" back.
        diversityMode.LoadValue("0");
        await system.DoPeriodicUpdate();

        Assert.Equal("5", diversityMode.StringValue);
        Assert.Contains(system.ActiveAlarms, a => a.Description == "The decoder m50 or uhd licence is incorrect");
    }

    [Fact]
    public async Task ASubsystemFoundAfterTheFirstTickRaisesItsCommsAlarmWhenItFailsAgain()
    {
        using var iduPort = new PtyDevice();
        using var system = new EpsilonSystem(new PtyPortHardware(SerialPortId.Port5, iduPort), TestContentRoot.Create());
        // Three unanswered reads: the IDU is absent on the first tick.
        for (var read = 0; read < 3; read++)
        {
            await Assert.ThrowsAsync<TimeoutException>(() => system.Idu.UpdateStatusParametersAsync());
        }
        // After three timed-out reads the transport reports failed comms, so this tick records the
        // IDU as absent.
        await system.DoPeriodicUpdate();
        Assert.False(system.Idu.IsPresent);

        // The recovery probes, five seconds after the start and every ten seconds after that,
        // find the IDU once it answers; a slow start can put the first probe before the answer.
        iduPort.Answer = line => line.TrimEnd('?');
        // Forty ticks half a second apart give about twenty seconds, enough for the probe at five
        // seconds and the one at fifteen.
        for (var tick = 0; tick < 40 && !system.Idu.IsPresent; tick++)
        {
            await system.DoPeriodicUpdate();
            await Task.Delay(500);
        }
        await system.DoPeriodicUpdate();

        // A null answer leaves each line unanswered, so every read times out; three ticks let the
        // failure count reach three.
        iduPort.Answer = _ => null;
        for (var tick = 0; tick < 3 && system.Idu.IsPresent; tick++)
        {
            await system.DoPeriodicUpdate();
        }
        Assert.Contains(system.ActiveAlarms, a => a.Description == "Camera Control - internal comms failure");
    }

    [Fact]
    public async Task TslPacketsAreForwardedUnchanged()
    {
        using var idu = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var settings = new ConfigurationBuilder()
            .AddInMemoryCollection([KeyValuePair.Create("TslForwardTo", idu.Client.LocalEndPoint!.ToString())])
            .Build();
        using var system = new EpsilonSystem(new HardwareManager(), TestContentRoot.Create());
        using var forwarder = new TslForwarder(system, settings);
        await forwarder.StartAsync(CancellationToken.None);
        using var mixer = new UdpClient();
        // An 18-byte packet whose last 16 bytes are a space-padded label; the test checks it
        // arrives unchanged.
        byte[] tally = [0x81, 0x31, .. "CAM 1           "u8];

        // The forwarder listens on port 1081, so the test needs that port free.
        await mixer.SendAsync(tally, new IPEndPoint(IPAddress.Loopback, 1081));

        // The five-second bound makes a lost packet fail the test instead of hanging it.
        var forwarded = await idu.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(tally, forwarded.Buffer);
        await forwarder.StopAsync(CancellationToken.None);
    }
}
