using CfpLibrary.Hardware;
using CfpLibrary.Hosting;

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
        diversityMode.LoadValue("0");
        await system.DoPeriodicUpdate();

        Assert.Equal("5", diversityMode.StringValue);
        Assert.Contains(system.ActiveAlarms, a => a.Description == "The decoder m50 or uhd licence is incorrect");
    }
}
