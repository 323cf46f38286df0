using CfpLibrary.Hosting;
using CfpLibrary.Parameters;

namespace CfpFrontEnd.Tools;

class StatusListManager : ListManagerBase
{
    /// <summary>
    /// The order here sets the page index. The Decoder page exists only with a separate decoder, so
    /// the indices of later pages shift by one.
    /// </summary>
    public StatusListManager(EpsilonSystem system)
    {
        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.Receiver, "Receiver"));
        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.SignalLevel, "Signal Levels"));
        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.SnrLevel, "SNR Levels"));

        if (system.SupervisorDevice.SeparateDecoderInstalled)
        {
            _pageEntries.Add(new StatusPageEntry(system, ParameterPage.Decoder, "Decoder"));
        }

        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.CameraControl, "Camera Control"));
        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.Slot1, "Slot 1"));
        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.Slot2, "Slot 2"));
    }
}
