// ReSharper disable UnusedMember.Global

namespace CfpLibrary.Hardware
{
    /// <summary>
    /// Offsets step by 0x04 within each group, such as GPSET0 at 0x1C and GPSET1 at 0x20. Gaps such
    /// as 0x18 have no member, so an offset cannot be derived by adding to a neighbour in another
    /// group.
    /// </summary>
    internal enum GpioReg
    {
        GPFSEL0 = 0x00,
        GPFSEL1 = 0x04,
        GPFSEL2 = 0x08,
        GPFSEL3 = 0x0C,
        GPFSEL4 = 0x10,
        GPFSEL5 = 0x14,
        GPSET0 = 0x1C,
        GPSET1 = 0x20,
        GPCLR0 = 0x28,
        GPCLR1 = 0x2C,
        GPLEV0 = 0x34,
        GPLEV1 = 0x38,
        GPEDS0 = 0x40,
        GPEDS1 = 0x44,
        GPREN0 = 0x4C,
        GPREN1 = 0x50,
        GPFEN0 = 0x58,
        GPFEN1 = 0x5C,
        GPHEN0 = 0x64,
        GPHEN1 = 0x68,
        GPLEN0 = 0x70,
        GPLEN1 = 0x74,
        GPAREN0 = 0x7C,
        GPAREN1 = 0x80,
        GPAFEN0 = 0x88,
        GPAFEN1 = 0x8C,
        GPPUD = 0x94,
        GPPUDCLK0 = 0x98,
        GPPUDCLK1 = 0x9C
    }
}
