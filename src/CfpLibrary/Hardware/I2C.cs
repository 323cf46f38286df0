using System.Runtime.InteropServices;
using CfpLibrary.Emulation;

namespace CfpLibrary.Hardware;

/// <summary>
/// Transfers on the board's I2C buses through Linux i2c-dev. A bus whose device node does not
/// exist goes to an emulated register bank instead.
/// </summary>
public class I2C
{
    private const string DevicePathPattern = "/dev/i2c-{0}";

    /// <summary>
    /// The i2c-dev bus number of each I2CBusId, indexed by its value.
    /// </summary>
    private static readonly int[] BusNumbers = { 3, 4, 5, 6, 7, 8, 1, 2 };

    /// <summary>
    /// Register address width in bytes of the devices on each bus: the switches take 16-bit
    /// addresses, the serial port controllers 8-bit ones.
    /// </summary>
    private static readonly int[] RegisterAddressBytes = { 1, 1, 1, 1, 1, 1, 2, 2 };

    private const uint I2C_SLAVE = 0x0703;
    private const int O_RDWR = 2;

    private readonly Dictionary<I2CBusId, RegisterBankEmulator> _emulatedBuses = new();

    public byte[] Transfer(I2CBusId busId, byte address7bit, byte[] txData, byte rxLength)
    {
        var path = string.Format(DevicePathPattern, BusNumbers[(int)busId]);
        if (!File.Exists(path))
        {
            lock (_emulatedBuses)
            {
                if (!_emulatedBuses.TryGetValue(busId, out var bank))
                {
                    bank = new RegisterBankEmulator(RegisterAddressBytes[(int)busId]);
                    _emulatedBuses[busId] = bank;
                }
                return bank.Transfer(address7bit, txData, rxLength);
            }
        }

        var fd = open(path, O_RDWR);
        if (fd < 0)
        {
            throw new CommsException($"I2C: cannot open {path} (errno {Marshal.GetLastPInvokeError()})");
        }

        try
        {
            if (ioctl(fd, I2C_SLAVE, address7bit) < 0)
            {
                throw new CommsException($"I2C: cannot select device 0x{address7bit:X2} on {path}");
            }

            if (txData.Length > 0 && write(fd, txData, txData.Length) != txData.Length)
            {
                throw new CommsException($"I2C: write to 0x{address7bit:X2} on {path} failed");
            }

            var rxData = new byte[rxLength];
            if (rxLength > 0 && read(fd, rxData, rxLength) != rxLength)
            {
                throw new CommsException($"I2C: read from 0x{address7bit:X2} on {path} failed");
            }

            return rxData;
        }
        finally
        {
            close(fd);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, uint request, int arg);

    [DllImport("libc", SetLastError = true)]
    private static extern int read(int fd, byte[] buffer, int count);

    [DllImport("libc", SetLastError = true)]
    private static extern int write(int fd, byte[] buffer, int count);

    [DllImport("libc")]
    private static extern int close(int fd);
}
