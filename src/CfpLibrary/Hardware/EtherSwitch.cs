using System.Buffers.Binary;

namespace CfpLibrary.Hardware;

/// <summary>
/// One Ethernet switch chip on its own I2C bus. Its registers have 16-bit addresses and hold
/// 16-bit data, sent most significant byte first: a write is address then data, a read sends the
/// address and takes two bytes.
/// </summary>
internal class EtherSwitch
{
    // The switch's register map, kept in this one place.
    public const byte I2CAddress = 0x5C;
    public const int PortCount = 8;

    /// <summary>
    /// A port register's address is the port's block, PortRegisterBase + port * PortRegisterStride,
    /// plus the register's offset below.
    /// </summary>
    public const ushort PortRegisterBase = 0x1000;
    public const ushort PortRegisterStride = 0x0100;

    public const ushort PortStatusRegister = 0x00;
    public const ushort LinkUpBit = 0x0800;
    public const ushort SpeedMask = 0x0300;
    public const int SpeedShift = 8;

    public const ushort PortControlRegister = 0x04;
    public const ushort PortStateForwarding = 0x0003;

    public const ushort PortVLanMembershipRegister = 0x06;
    public const ushort MemberOfInternal = 0x0001;
    public const ushort MemberOfExternal = 0x0002;
    public const ushort EgressTagged = 0x0004;

    public const ushort PortDefaultVLanRegister = 0x07;

    public const ushort PortControl2Register = 0x08;
    public const ushort Dot1QSecureMode = 0x0C00;

    public const ushort GlobalControlRegister = 0x1B04;
    public const ushort SoftwareResetBit = 0x8000;

    private readonly I2C _i2c;
    private readonly I2CBusId _busId;

    public EtherSwitch(I2C i2c, I2CBusId busId)
    {
        _i2c = i2c;
        _busId = busId;
    }

    /// <summary>
    /// Puts every port into the forwarding state.
    /// </summary>
    public void Initialise()
    {
        for (var port = 0; port < PortCount; port++)
        {
            WritePortRegister(port, PortControlRegister, PortStateForwarding);
        }
    }

    public EtherPortState GetPhyPortState(int port)
    {
        var status = ReadRegister(PortRegisterAddress(port, PortStatusRegister));
        var speed = ((status & SpeedMask) >> SpeedShift) switch
        {
            0 => 10,
            1 => 100,
            2 => 1000,
            _ => 0
        };
        return new EtherPortState { Up = (status & LinkUpBit) != 0, Speed = speed };
    }

    public void WritePortRegister(int port, ushort address, ushort data)
    {
        WriteRegister(PortRegisterAddress(port, address), data);
    }

    public void ResetSwitch()
    {
        WriteRegister(GlobalControlRegister, SoftwareResetBit);
    }

    private static ushort PortRegisterAddress(int port, ushort address) =>
        (ushort)(PortRegisterBase + port * PortRegisterStride + address);

    private void WriteRegister(ushort address, ushort data)
    {
        var tx = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(tx, address);
        BinaryPrimitives.WriteUInt16BigEndian(tx.AsSpan(2), data);
        _i2c.Transfer(_busId, I2CAddress, tx, 0);
    }

    private ushort ReadRegister(ushort address)
    {
        var tx = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(tx, address);
        return BinaryPrimitives.ReadUInt16BigEndian(_i2c.Transfer(_busId, I2CAddress, tx, 2));
    }
}
