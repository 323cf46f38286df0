using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using RJCP.IO.Ports;
using Serilog;

namespace CfpLibrary.Hardware;

public class HardwareManager : IHardwareManager
{
    /// <summary>
    /// The board's device node of each SerialPortId, by its value.
    /// </summary>
    private const string SerialDevicePathPattern = "/dev/ttySC{0}";

    /// <summary>
    /// The RS232/RS422 selector on each serial port's own I2C bus: writing the SerialPortMode value
    /// to this register sets the port's mode.
    /// </summary>
    private const byte SerialModeI2CAddress = 0x20;
    private const byte SerialModeRegister = 0x01;

    private const string NetworkInterfaceName = "eth0";

    private readonly I2C _i2c = new();

    public HardwareManager()
    {
        Ethernet = new Ethernet(_i2c);
    }

    public static bool IsLinux => OperatingSystem.IsLinux();

    public Ethernet Ethernet { get; }

    public Task InitialiseAsync()
    {
        Ethernet.Initialise();
        Ethernet.EnableVLan(true);
        Ethernet.SetNormalRestrictions();
        return Task.CompletedTask;
    }

    public byte[] I2CTransfer(I2CBusId busId, byte address7bit, byte[] txData, byte rxLength) =>
        _i2c.Transfer(busId, address7bit, txData, rxLength);

    /// <summary>
    /// Null when the port's device node does not exist.
    /// </summary>
    public SerialPortStream? GetSerialPort(SerialPortId portId, int baud, int dataBits, Parity parity, StopBits stopbits, SerialPortMode mode)
    {
        var path = string.Format(SerialDevicePathPattern, (int)portId);
        if (!File.Exists(path))
        {
            Log.Warning("Serial port {PortId}: {Path} does not exist", portId, path);
            return null;
        }

        // Only Port1 to Port6 have a bus of their own.
        if (portId <= SerialPortId.Port6)
        {
            I2CTransfer((I2CBusId)portId, SerialModeI2CAddress, new[] { SerialModeRegister, (byte)mode }, 0);
        }

        var port = new SerialPortStream(path, baud, dataBits, parity, stopbits);
        port.Open();
        return port;
    }

    public EtherPortState GetEthernetPortState(PhyPortId port) => Ethernet.GetPortState(port);

    public IPAddress GetCfpAddress() =>
        GetNetworkInterfaceProperties()?.UnicastAddresses
            .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address
        ?? IPAddress.None;

    public IPInterfaceProperties? GetNetworkInterfaceProperties() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Name == NetworkInterfaceName)?
            .GetIPProperties();

    public void Dispose()
    {
    }
}
