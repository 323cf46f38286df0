/*
 * Identifies eight serial ports for GetSerialPort: six numbered ports and two connectors.
 */
namespace CfpLibrary.Hardware
{
    public enum SerialPortId
    {
        Port1 = 0,
        Port2 = 1,
        Port3 = 2,
        Port4 = 3,
        Port5 = 4,
        Port6 = 5,
        ConnJ21 = 6,
        ConnJ5 = 7
    }
}
