/*
 * Numbers eleven Ethernet ports; the first eight match PhyPortId, and Compute and the two tie
 * ports go beyond it.
 */
namespace CfpLibrary.Hardware
{
    public enum EthernetPortId
    {
        Peripheral1 = 0,
        Peripheral2 = 1,
        Peripheral3 = 2,
        Peripheral4 = 3,
        Peripheral5 = 4,
        Peripheral6 = 5,
        Rear = 6,
        Front = 7,
        Compute = 8,
        TieToSw1 = 9,
        TieToSw2 = 10
    }
}
