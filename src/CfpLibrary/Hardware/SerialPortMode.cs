/*
 * Selects RS232 or RS422 mode when a port is opened through GetSerialPort.
 */
namespace CfpLibrary.Hardware
{
    public enum SerialPortMode
    {
        RS232 = 0,
        RS422 = 1
    }
}
