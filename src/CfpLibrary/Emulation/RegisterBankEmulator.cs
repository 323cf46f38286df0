// Device stand-in: the register bank of an I2C bus whose device node does not exist on this
// machine. What is written to a register is read back, and a register never written reads 0.

namespace CfpLibrary.Emulation;

/// <summary>
/// A transfer's first bytes are the register address; the bytes after them are written to that
/// register, and a read returns the register's bytes.
/// </summary>
internal class RegisterBankEmulator
{
    private readonly int _addressBytes;
    private readonly Dictionary<string, byte[]> _registers = new();

    public RegisterBankEmulator(int addressBytes)
    {
        _addressBytes = addressBytes;
    }

    public byte[] Transfer(byte address7bit, byte[] txData, byte rxLength)
    {
        var register = address7bit + ":" + Convert.ToHexString(txData, 0, Math.Min(_addressBytes, txData.Length));
        if (txData.Length > _addressBytes)
        {
            _registers[register] = txData[_addressBytes..];
        }

        var rxData = new byte[rxLength];
        if (_registers.TryGetValue(register, out var stored))
        {
            Array.Copy(stored, rxData, Math.Min(stored.Length, rxLength));
        }
        return rxData;
    }
}
