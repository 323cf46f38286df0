/*
 * Bit flags, so several connection methods can be combined, with None as zero.
 */
using System;

namespace CfpLibrary.SubSystems
{
    [Flags]
    public enum ConnectionMethodFlags
    {
        None = 0,
        Serial = 1,
        IP = 2,
        MCS = 4,
        MCS_CNA = 8
    }
}
