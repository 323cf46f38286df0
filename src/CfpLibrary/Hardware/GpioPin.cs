/*
 * Internal names for five GPIO pins, passed to IGpio.
 */
namespace CfpLibrary.Hardware
{
    internal enum GpioPin
    {
        SerialResetN = 39,
        HubResetN = 40,
        LedD10 = 41,
        LedD9 = 42,
        MuxResetN = 43
    }
}
