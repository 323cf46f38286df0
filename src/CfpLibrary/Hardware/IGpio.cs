/*
 * Disposable GPIO driver contract: configure a pin as output and set its state.
 */
using System;
using System.Threading.Tasks;

namespace CfpLibrary.Hardware
{
    internal interface IGpio : IDisposable
    {
        Task SetPinAsOutputAsync(GpioPin pin);
        Task SetPinAsync(GpioPin pin, bool state);
    }
}
