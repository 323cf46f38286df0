// ReSharper disable UnusedMember.Global

namespace CfpLibrary.Hardware
{
    /// <summary>
    /// VLAN tags separating internal and external traffic; values are tag numbers, not indexes.
    /// </summary>
    internal enum VLanId
    {
        Internal = 120,
        External = 2
    }
}
