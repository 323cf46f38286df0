/*
 * Builds the ordered set of status pages, each filtering the system's status parameters to one
 * page; the order of adding sets each page's index.
 */
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;

namespace CfpFrontEnd.Tools;

class StatusListManager : ListManagerBase
{
    public StatusListManager(EpsilonSystem system)
    {
        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.Receiver, "Receiver"));
        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.SignalStats, "Signal Levels"));
        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.SNRStats, "SNR Levels"));

        // The decoder page appears only when a separate decoder is installed, so every later
        // page's index shifts by one with it.
        if (system.SupervisorDevice.SeparateDecoderInstalled)
        {
            _pageEntries.Add(new StatusPageEntry(system, ParameterPage.Decode, "Decoder"));
        }

        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.CameraControl, "Camera Control"));
        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.Fibre1, "Slot 1"));
        _pageEntries.Add(new StatusPageEntry(system, ParameterPage.Fibre2, "Slot 2"));
    }
}
