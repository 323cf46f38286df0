namespace CfpLibrary.Hardware;

/// <summary>
/// Keeps the peripherals on the Internal VLAN and the front and rear ports on External. The
/// compute port and the ties between the switches carry both, tagged.
/// </summary>
internal class VLanManager
{
    private static readonly EthernetPortId[] Peripherals =
    {
        EthernetPortId.Peripheral1, EthernetPortId.Peripheral2, EthernetPortId.Peripheral3,
        EthernetPortId.Peripheral4, EthernetPortId.Peripheral5, EthernetPortId.Peripheral6
    };

    private static readonly EthernetPortId[] ExternalPorts = { EthernetPortId.Front, EthernetPortId.Rear };

    private static readonly EthernetPortId[] TrunkPorts =
        { EthernetPortId.Compute, EthernetPortId.TieToSw1, EthernetPortId.TieToSw2 };

    private const ushort BothTagged =
        EtherSwitch.MemberOfInternal | EtherSwitch.MemberOfExternal | EtherSwitch.EgressTagged;

    private readonly Ethernet _ethernet;

    public VLanManager(Ethernet ethernet)
    {
        _ethernet = ethernet;
    }

    public void EnableVLan(bool enable)
    {
        foreach (var etherSwitch in _ethernet.Switches)
        {
            for (var port = 0; port < EtherSwitch.PortCount; port++)
            {
                etherSwitch.WritePortRegister(port, EtherSwitch.PortControl2Register,
                    enable ? EtherSwitch.Dot1QSecureMode : (ushort)0);
            }
        }
    }

    public void SetNormalRestrictions()
    {
        foreach (var port in Peripherals)
        {
            SetPort(port, VLanId.Internal, EtherSwitch.MemberOfInternal);
        }

        foreach (var port in ExternalPorts)
        {
            SetPort(port, VLanId.External, EtherSwitch.MemberOfExternal);
        }

        foreach (var port in TrunkPorts)
        {
            SetPort(port, VLanId.Internal, BothTagged);
        }
    }

    /// <summary>
    /// The peripherals stay on Internal and become reachable from External too.
    /// </summary>
    public void ExposePeripheralsToExternal()
    {
        foreach (var port in Peripherals)
        {
            SetPort(port, VLanId.Internal, EtherSwitch.MemberOfInternal | EtherSwitch.MemberOfExternal);
        }
    }

    /// <summary>
    /// The given ports move to External, tagged, so the ties carry them to the other switch; the
    /// other peripherals stay on Internal alone, apart from them.
    /// </summary>
    public void ExposeAndTagPorts(EthernetPortId[] visiblePorts)
    {
        SetNormalRestrictions();
        foreach (var port in visiblePorts)
        {
            SetPort(port, VLanId.External, EtherSwitch.MemberOfExternal | EtherSwitch.EgressTagged);
        }
    }

    private void SetPort(EthernetPortId port, VLanId defaultVLan, ushort membership)
    {
        _ethernet.WriteRegister(port, EtherSwitch.PortDefaultVLanRegister, (ushort)defaultVLan);
        _ethernet.WriteRegister(port, EtherSwitch.PortVLanMembershipRegister, membership);
    }
}
