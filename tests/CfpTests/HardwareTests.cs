/*
 * Checks HardwareManager, LinuxNetConfig and ProcessRunner on their own. Switch registers are
 * reached through I2CTransfer, whose transmit buffer begins with a big-endian register address;
 * any bytes after it are written, and its last argument gives how many bytes to read back. One
 * test reads a port's VLAN membership before and after exposing the peripherals. Another writes a
 * port status word and reads the port state through GetEthernetPortState. The other two rewrite a
 * dhcpcd-style file and count a process's output lines.
 */
using System.Buffers.Binary;
using System.Net;
using CfpLibrary.Hardware;
using CfpLibrary.Utils;

namespace CfpTests;

public class HardwareTests
{
    /// <summary>
    /// A port's register address is the base plus the port times the stride plus the register
    /// offset. For example, port 5 adds five strides.
    /// </summary>
    private static ushort PortRegister(int port, ushort register) =>
        (ushort)(EtherSwitch.PortRegisterBase + port * EtherSwitch.PortRegisterStride + register);

    private static ushort ReadSwitchRegister(HardwareManager hardware, I2CBusId bus, ushort address)
    {
        var tx = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(tx, address);
        // A read sends only the two-byte address and takes two bytes back as a big-endian value.
        return BinaryPrimitives.ReadUInt16BigEndian(hardware.I2CTransfer(bus, EtherSwitch.I2CAddress, tx, 2));
    }

    [Fact]
    public async Task ExposePeripheralsChangesTheNormalRestrictions()
    {
        var hardware = new HardwareManager();
        await hardware.InitialiseAsync();
        // Peripheral4 is port 5 of the second switch.
        var membership = PortRegister(5, EtherSwitch.PortVLanMembershipRegister);
        // The membership is read before the change so both states can be compared.
        var normal = ReadSwitchRegister(hardware, I2CBusId.EthSwitch2, membership);

        hardware.Ethernet.ExposePeripheralsToExternal();

        Assert.Equal(EtherSwitch.MemberOfInternal, normal);
        Assert.Equal(EtherSwitch.MemberOfInternal | EtherSwitch.MemberOfExternal,
            ReadSwitchRegister(hardware, I2CBusId.EthSwitch2, membership));
    }

    [Fact]
    public void PortStateComesFromTheStatusRegister()
    {
        var hardware = new HardwareManager();
        // Front is port 3 of the second switch; link up at 1000 Mbps.
        var tx = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(tx, PortRegister(3, EtherSwitch.PortStatusRegister));
        // Link up with speed code 2 at SpeedShift, which the assertion expects to read as 1000.
        BinaryPrimitives.WriteUInt16BigEndian(tx.AsSpan(2), (ushort)(EtherSwitch.LinkUpBit | 2 << EtherSwitch.SpeedShift));
        // A read length of 0 makes this call a write only.
        hardware.I2CTransfer(I2CBusId.EthSwitch2, EtherSwitch.I2CAddress, tx, 0);

        var front = hardware.GetEthernetPortState(PhyPortId.Front);
        var rear = hardware.GetEthernetPortState(PhyPortId.Rear);

        Assert.True(front.Up);
        Assert.Equal(1000, front.Speed);
        // The rear port's status was never written, so it reads as down.
        Assert.False(rear.Up);
    }

    [Fact]
    public void NetConfigReplacesTheInterfaceBlockAndKeepsTheRest()
    {
        var path = Path.Combine(TestContentRoot.Create(), "dhcpcd.conf");
        File.WriteAllLines(path,
        [
            "hostname",
            "interface eth0",
            "static ip_address=10.1.1.2/24",
            "static routers=10.1.1.1",
            "",
            "interface wlan0",
            "static ip_address=10.2.2.2/24"
        ]);

        new LinuxNetConfig(path, "eth0").WriteNetworkConfig(IPAddress.Parse("10.3.3.3"),
            IPAddress.Parse("255.255.0.0"), IPAddress.Parse("10.3.0.1"));

        Assert.Equal(
        [
            "hostname",
            "interface eth0",
            "static ip_address=10.3.3.3/16",
            "static routers=10.3.0.1",
            "",
            "interface wlan0",
            "static ip_address=10.2.2.2/24"
        ], File.ReadAllLines(path));
    }

    [Fact]
    public async Task ProcessRunnerReportsEveryLineBeforeItEndsAndALaterCancelIsHarmless()
    {
        var lines = new OutputLines();
        using var cancel = new CancellationTokenSource();

        // seq prints 1 to 20000, one number per line, so seq must be on the PATH.
        var exitCode = await ProcessRunner.RunAsync("seq", "1 20000", Path.GetTempPath(), lines, cancel.Token);

        Assert.Equal(0, exitCode);
        Assert.Equal(20000, lines.Count);
        // Cancelling after the run has finished must not throw.
        Assert.Null(Record.Exception(cancel.Cancel));
    }

    private sealed class OutputLines : IProgress<ProcessProgress>
    {
        public int Count { get; private set; }

        /// <summary>
        /// Only reports that carry text are counted as output lines.
        /// </summary>
        public void Report(ProcessProgress value)
        {
            if (value.Text != null)
            {
                Count++;
            }
        }
    }
}
