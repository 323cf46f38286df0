/*
 * Identifies the eight physical Ethernet ports read by GetEthernetPortState, numbered as in
 * EthernetPortId.
 */
namespace CfpLibrary.Hardware
{
    public enum PhyPortId
    {
        Peripheral1 = 0,
        Peripheral2 = 1,
        Peripheral3 = 2,
        Peripheral4 = 3,
        Peripheral5 = 4,
        Peripheral6 = 5,
        Rear = 6,
        Front = 7
    }
}
