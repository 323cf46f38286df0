// ReSharper disable UnusedMember.Global

namespace CfpLibrary.Hardware
{
    internal enum GpioPinFunction
    {
        Input = 0,
        Output = 1,
        /// <summary>
        /// The alternate function values do not follow name order: ALT4 is 3 and ALT5 is 2.
        /// </summary>
        ALT0 = 4,
        ALT1 = 5,
        ALT2 = 6,
        ALT3 = 7,
        ALT4 = 3,
        ALT5 = 2
    }
}
