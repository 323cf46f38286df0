/*
 * Identifies eight I2C buses, six ports and two Ethernet switches, for I2CTransfer.
 */
namespace CfpLibrary.Hardware
{
    public enum I2CBusId
    {
        Port1 = 0,
        Port2 = 1,
        Port3 = 2,
        Port4 = 3,
        Port5 = 4,
        Port6 = 5,
        EthSwitch1 = 6,
        EthSwitch2 = 7
    }
}
