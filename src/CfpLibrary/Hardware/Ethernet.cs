namespace CfpLibrary.Hardware;

/// <summary>
/// This class implements the C10 specific aspects of switch configuration, e.g. VLAN settings
/// </summary>
public class Ethernet
{
    private readonly VLanManager _vlan;
    /// <summary>
    /// Index 0 is switch 1 and index 1 is switch 2, as used by the port mapping below.
    /// </summary>
    private readonly EtherSwitch[] _switches = new EtherSwitch[2];

    public Ethernet(I2C i2c)
    {
        _switches[0] = new EtherSwitch(i2c, I2CBusId.EthSwitch1);
        _switches[1] = new EtherSwitch(i2c, I2CBusId.EthSwitch2);

        _vlan = new VLanManager(this);
    }

    internal IEnumerable<EtherSwitch> Switches => _switches;

    public void Initialise()
    {
        foreach (var switchinst in _switches)
        {
            switchinst.Initialise();
        }
    }

    /// <summary>
    /// Maps each logical port to its switch and physical port number. The numbers are not
    /// sequential across the switches: Peripheral4 is port 5 on switch 2. The tie ports link the
    /// two switches.
    /// </summary>
    internal (EtherSwitch,int) FindPort(EthernetPortId portId)
    {
        switch (portId)
        {
            case EthernetPortId.Peripheral1:
                return (_switches[0], 1);
            case EthernetPortId.Peripheral2:
                return (_switches[0], 2);
            case EthernetPortId.Peripheral3:
                return (_switches[0], 3);
            case EthernetPortId.Peripheral4:
                return (_switches[1], 5);
            case EthernetPortId.Peripheral5:
                return (_switches[1], 1);
            case EthernetPortId.Peripheral6:
                return (_switches[1], 2);
            case EthernetPortId.Rear:
                return (_switches[0], 5);
            case EthernetPortId.Front:
                return (_switches[1], 3);
            case EthernetPortId.Compute:
                return (_switches[1], 7);
            case EthernetPortId.TieToSw1:
                return (_switches[1], 6);
            case EthernetPortId.TieToSw2:
                return (_switches[0], 7);
            default:
                // Any port identifier without a mapping throws.
                throw new ArgumentOutOfRangeException(nameof(portId), portId, null);
        }
    }

    public EtherPortState GetPortState(PhyPortId portId)
    {
        // The physical port identifier is cast straight to the logical enumeration, so the two
        // enumerations must share numeric values.
        var (sw, port) = FindPort((EthernetPortId)portId);
        return sw.GetPhyPortState(port);
    }

    /// <summary>
    /// Low level protocol route for writing a register
    /// </summary>
    /// <param name="portId"></param>
    /// <param name="address"></param>
    /// <param name="data"></param>
    public void WriteRegister(EthernetPortId portId, ushort address, ushort data)
    {
        var (sw, port) = FindPort(portId);
        sw.WritePortRegister(port, address, data);
    }

    public void EnableVLan(bool enable)
    {
        _vlan.EnableVLan(enable);
    }

    public void SetNormalRestrictions()
    {
        _vlan.SetNormalRestrictions();
    }

    public void ExposePeripheralsToExternal()
    {
        _vlan.ExposePeripheralsToExternal();
    }

    /// <summary>
    /// Configures and enables both switches to expose the indicated ports from the peripherals to external.
    /// All other ports are isolated from the exposed ports.
    /// This is the only way to temporarily make VLAN enabled ports visible, and also the only
    /// way for ports on different switches can see each-other.
    /// </summary>
    /// <param name="visiblePorts">Ports that will be exposed to external</param>
    public void ExposeAndTagPorts(params EthernetPortId[] visiblePorts)
    {
        _vlan.ExposeAndTagPorts(visiblePorts);
    }
    
    /// <summary>
    /// Perform reset of the switch hardware.
    /// This is a last resort, in case recovery is needed from a possible hardware / firmware lock-up.
    /// Both ethernet switches get reset.
    /// </summary>
    public void ResetSwitches()
    {
        // Both switches are reset every time, with no way to reset just one.
        foreach (var s in _switches)
        {
            s.ResetSwitch();
        }
    }
}
