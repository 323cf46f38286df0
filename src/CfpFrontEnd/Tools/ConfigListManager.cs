/*
 * Builds the fixed, ordered set of configuration pages for the list view: each entry filters
 * config parameters down to one page, and the order of adding sets the page index that
 * ListManagerBase uses.
 */
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;

namespace CfpFrontEnd.Tools;

class ConfigListManager : ListManagerBase
{
    public ConfigListManager(EpsilonSystem system)
    {
        _pageEntries.Add(new ConfigListEntry(system, ParameterPage.General, "System"));
        _pageEntries.Add(new ConfigListEntry(system, ParameterPage.Receiver, "Receiver"));
        _pageEntries.Add(new ConfigListEntry(system, ParameterPage.Transmitter, "Transmitter"));

        // The decoder page reads from whichever device does the decoding: the separate decoder
        // when one is installed, otherwise the receiver.
        if (system.SupervisorDevice.SeparateDecoderInstalled)
        {
            _pageEntries.Add(new ConfigListEntry(system.DecoderDevice, ParameterPage.Decode, "Decoder"));
        }
        else
        {
            _pageEntries.Add(new ConfigListEntry(system.ReceiverDevice, ParameterPage.Decode, "Decoder"));
        }

        _pageEntries.Add(new ConfigListEntry(system, ParameterPage.CameraControl, "Camera Control"));
        _pageEntries.Add(new ConfigListEntry(system, ParameterPage.CameraNetwork, "Camera Control Network"));
        _pageEntries.Add(new ConfigListEntry(system, ParameterPage.Network, "Epsilon Unit Network"));
        _pageEntries.Add(new ConfigListEntry(system, ParameterPage.Fibre1, "Slot 1"));
        _pageEntries.Add(new ConfigListEntry(system, ParameterPage.Fibre2, "Slot 2"));
        // Only the Build page carries an edit password, so it is the only page for which
        // PasswordIsRequiredForEdit returns true.
        _pageEntries.Add(new ConfigListEntry(system, ParameterPage.Buildup, "Build", "9999"));
    }
}
