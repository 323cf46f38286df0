namespace CfpLibrary.Hardware
{
    /// <summary>
    /// Link state of one Ethernet port; Speed is in Mbps and means nothing while the link is down.
    /// </summary>
    public class EtherPortState
    {
        public bool Up { get; init; }

        public int Speed { get; init; }
    }
}
