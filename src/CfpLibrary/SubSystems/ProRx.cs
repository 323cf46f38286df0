/*
 * Describes one receiver subsystem to the DORRIVIO layer as two parameter tables, and drives the
 * transport command sequences that read and write those tables. The constructor builds the config
 * table once, and that same build also assigns FrequencyParameter. The status table is a fixed
 * field that is filtered on each access, depending on whether a separate decoder is installed.
 * Writes split the pending entries by group: Config entries are sent between "load" and "save" of
 * the file named by "ccon", and Global entries between "loau" and "savu". Every read first loads
 * both files, and each command is awaited before the next is sent.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Parameters;
using Serilog;

namespace CfpLibrary.SubSystems;

/// <summary>
/// The ProRx is a diversity receiver demodulator.
/// The inputs can be configured into combined or separated mode.
/// </summary>
public class ProRx : DorrivioReceiver
{
    /// <inheritdoc />
    public override string OwnerTag => "ProRx";

    /// <inheritdoc />
    public override CfpParameter FrequencyParameter { get; protected set; }

    /// <inheritdoc />
    public override CfpParameter[] ConfigParameters { get; }

    /// <summary>
    /// Read-only status table, grouped by page, with entries in the Status group except "gser",
    /// which sits in Global. This instance field uses the static _decoderFormats declared further
    /// down. That works because static fields are initialised before any instance exists, so their
    /// order in the source does not matter. The Decode-page entries here are dropped by
    /// StatusParameters when a separate decoder is installed.
    /// </summary>
    private readonly CfpParameter[] _statusParameters =
    [
        // ReceiverSection
        new CfpParameter("sgua", ParameterPage.Receiver, "Guard Interval", ParameterType.String, DorrivioParameterGroup.Status),
        new CfpParameter("dmod", ParameterPage.Receiver, "Constellation", ParameterType.String, DorrivioParameterGroup.Status),
        new CfpParameter("dfec", ParameterPage.Receiver, "FEC Rate", ParameterType.String, DorrivioParameterGroup.Status),
        // Signal and SNR Statistics
        new CfpParameter("dina", ParameterPage.SignalStats, "Input Level A", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("dinb", ParameterPage.SignalStats, "Input Level B", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("dinc", ParameterPage.SignalStats, "Input Level C", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("dind", ParameterPage.SignalStats, "Input Level D", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("dine", ParameterPage.SignalStats, "Input Level E", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("dinf", ParameterPage.SignalStats, "Input Level F", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("ding", ParameterPage.SignalStats, "Input Level G", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("dinh", ParameterPage.SignalStats, "Input Level H", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("snra", ParameterPage.SNRStats, "SNR Input A", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("snrb", ParameterPage.SNRStats, "SNR Input B", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("snrc", ParameterPage.SNRStats, "SNR Input C", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("snrd", ParameterPage.SNRStats, "SNR Input D", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("snre", ParameterPage.SNRStats, "SNR Input E", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("snrf", ParameterPage.SNRStats, "SNR Input F", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("snrg", ParameterPage.SNRStats, "SNR Input G", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("snrh", ParameterPage.SNRStats, "SNR Input H", ParameterType.Float, DorrivioParameterGroup.Status),
        new CfpParameter("dpre", ParameterPage.Receiver, "BER Pre-Viterbi", ParameterType.Integer, DorrivioParameterGroup.Status),
        new CfpParameter("dpos", ParameterPage.Receiver, "BER Post-Viterbi", ParameterType.Integer, DorrivioParameterGroup.Status),
        new CfpParameter("dpkt", ParameterPage.General, "Packet Errors", ParameterType.Integer, DorrivioParameterGroup.Status),
        new CfpParameter("dloc", ParameterPage.General, "Demod Lock", DorrivioParameterGroup.Status,
            [
                new ParameterOption(0, "Not Locked"),
                new ParameterOption(1, "Locked")
            ]),
        new CfpParameter("eli1", ParameterPage.Decode, "Video Format", DorrivioParameterGroup.Status, _decoderFormats),
        new CfpParameter("vlk1", ParameterPage.Decode, "Video Decode Status", DorrivioParameterGroup.Status,
            [
                new ParameterOption(0, "Decode Fail"),
                new ParameterOption(1, "Decode OK")
            ]),

        // ReceiverSection
        new CfpParameter("geni", ParameterPage.Decode, "Genlock State", DorrivioParameterGroup.Status,
            [
                new ParameterOption(0, "Not locked"),
                new ParameterOption(1, "Locked")
            ]),
        // InstallationSection Status
        new CfpParameter("gser", ParameterPage.None, "Serial Number", ParameterType.String, DorrivioParameterGroup.Global)
    ];

    /// <summary>
    /// Constructor for the ProRx subsystem
    /// </summary>
    /// <param name="transport">The transport used to communicate with the subsystem</param>
    /// <param name="ipAddress">The IP address of the Cfp</param>
    public ProRx(ITransport transport, IPAddress ipAddress) : base(transport, ipAddress)
    {
        // BuildConfigParameters also assigns FrequencyParameter while it builds the array. Its
        // MemberNotNull attribute lets nullable analysis accept that property as set once this
        // call returns. The array is built once and kept for the object's lifetime, so the Where
        // filters in the write methods always scan the same parameter instances.
        ConfigParameters = BuildConfigParameters();
    }

    /// <inheritdoc />
    public override async Task WriteConfigParametersAsync()
    {
        // Only entries that are flagged for saving and belong to the Config group are sent here.
        // Global entries in the same array are left for WriteGlobalParametersAsync, so one edit
        // pass may need both methods called.
        var parameters = ConfigParameters.Where(p => p.NeedsSaving && p.Group == DorrivioParameterGroup.Config).ToList();
        // With nothing pending, the method returns before any traffic, so the device's loaded file
        // is left untouched.
        if (parameters.Count == 0)
        {
            // An early exit here also skips ClearWriteFlags, which is harmless because the
            // filtered list is empty.
            return;
        }

        // Get the config file name currently selected then
        // load and write then save the parameters
        string currentConfig = await _transport
            .SendCommandAsync(CommandDirection.Read, "ccon");
        // The file whose name "ccon" returned is loaded first, so the tag writes below land in the
        // configuration the device currently has selected. Without this load, the following "save"
        // could store values into a file that was never loaded.
        await _transport.SendCommandAsync(CommandDirection.Write, "load", currentConfig);
        // Parameters are written one at a time, each awaited, so the device sees them in the order
        // they appear in ConfigParameters.
        foreach (CfpParameter p in parameters)
        {
            // The log line records the config name alongside each tag and the exact value sent,
            // which lets a failed save be traced to a specific file.
            Log.Information("WriteConfig{Config}: {Tag} : {Value}", currentConfig, p.Tag, p.TransmitValue);
            // TransmitValue, not the display value, is what goes on the wire. For option
            // parameters, that is presumably the numeric option key shown in
            // BuildConfigParameters.
            await _transport.SendCommandAsync(CommandDirection.Write, p.Tag, p.TransmitValue);
        }

        // The same name read from "ccon" is passed back to "save", so the file that was loaded is
        // the one overwritten.
        await _transport.SendCommandAsync(CommandDirection.Write, "save", currentConfig);
        // Flags are cleared only after every send has completed. If any command throws, this line
        // is never reached and none of the batch is cleared.
        ClearWriteFlags(parameters);
    }

    /// <inheritdoc />
    public override async Task WriteGlobalParametersAsync()
    {
        // This mirrors the Config path, but it selects Global-group entries such as the LO
        // settings, the unit name and the network settings.
        var parameters = ConfigParameters.Where(p => p.NeedsSaving && p.Group == DorrivioParameterGroup.Global).ToList();
        // An empty selection returns before "loau" is sent, avoiding a needless load and save of
        // the global file.
        if (parameters.Count == 0)
        {
            // When this exits early, the global file is neither loaded nor saved.
            return;
        }

        // The count is logged once per batch, before any command is issued.
        Log.Information("ProRx: WriteGlobal: ({Count} parameters)", parameters.Count);

        // Load the global config file then
        // write then save the parameters
        await _transport.SendCommandAsync(CommandDirection.Write, "loau");
        // Unlike the Config path, no file name is needed: "loau" and "savu" take no argument here.
        foreach (CfpParameter p in parameters)
        {
            // Each tag and value is logged before it is sent, so the last logged entry shows where
            // a failing batch stopped.
            Log.Information("ProRx: WriteGlobal: {Tag} : {Value}", p.Tag, p.TransmitValue);
            // Values are written into the global file loaded just above, in array order.
            await _transport.SendCommandAsync(CommandDirection.Write, p.Tag, p.TransmitValue);
        }

        // "savu" pairs with the earlier "loau" to persist the global file after every write has
        // been awaited.
        await _transport.SendCommandAsync(CommandDirection.Write, "savu");
        // As in the Config path, an exception from any send skips this call for the whole batch.
        ClearWriteFlags(parameters);
    }

    /// <inheritdoc />
    public override async Task UpdateStatusParametersAsync()
    {
        // Status entries are read first, then config entries. Each call runs its own load
        // sequence, so one update sends "ccon", "load" and "loau" twice.
        await ReadParameterValuesAsync(StatusParameters);
        // Config values are refreshed from the device on every status poll. This includes Global
        // entries, which are readable because ReadParameterValuesAsync also sends "loau".
        await ReadParameterValuesAsync(ConfigParameters);
    }

    /// <summary>
    /// Read the values for the given parameters from the device
    /// and update the parameters.
    /// This uses the currently loaded configuration file.
    /// </summary>
    private async Task ReadParameterValuesAsync(IList<CfpParameter> parameters)
    {
        // TraceOn gates only this log line; the read itself always runs.
        if (TraceOn)
        {
            // This is logged once per call, so a normal update produces two of these lines.
            Log.Information("ProRx: Reading");
        }

        // The device is read using the config file that
        // was current when the command was issued, so we need
        // to load the configuration before reading the parameters.
        string currentConfig = await _transport
            .SendCommandAsync(CommandDirection.Read, "ccon")
            .ConfigureAwait(false);
        // The current config file is loaded so that Config-group tags return the values stored in
        // the selected file.
        await _transport.SendCommandAsync(CommandDirection.Write, "load", currentConfig).ConfigureAwait(false);
        // The global file is loaded as well, so Global-group tags in the same list, such as "gser"
        // or the LO settings, can be answered in the same pass.
        await _transport.SendCommandAsync(CommandDirection.Write, "loau").ConfigureAwait(false);
        // DoParameterReadAsync only runs after both loads have been awaited, so the values it
        // reads reflect the files just loaded.
        await DoParameterReadAsync(parameters).ConfigureAwait(false);
    }
    
    /// <inheritdoc />
    public override CfpParameter[] StatusParameters
    {
        // The decoder check runs on every access, so a change in SeparateDecoderInstalled takes
        // effect on the next read.
        get
        {
            // With a separate decoder, the Decode-page entries ("eli1", "vlk1", "geni") are
            // removed, and a new array is returned each time. Otherwise the shared
            // _statusParameters array itself is returned. ConfigParameters is not filtered this
            // way, so its Decode-page entries are always present.
            return SeparateDecoderInstalled ? 
                _statusParameters.Where(p => p.Page != ParameterPage.Decode).ToArray() : 
                _statusParameters;
        }
    }

    /// <summary>
    /// Option keys run from 0 to 24 in order, so each key equals its position in the array. This
    /// table is used for the "eli1" status entry.
    /// </summary>
    private static readonly ParameterOption[] _decoderFormats =
    [
        new(0, "1080p23"),
        new(1, "1080p24"),
        new(2, "1080p25"),
        new(3, "1080p29"),
        new(4, "1080p30"),
        new(5, "1080p50"),
        new(6, "1080p59"),
        new(7, "1080p60"),
        new(8, "1080i23"),
        new(9, "1080i24"),
        new(10, "1080i25"),
        new(11, "1080i29"),
        new(12, "1080i30"),
        new(13, "720p23"),
        new(14, "720p24"),
        new(15, "720p25"),
        new(16, "720p29"),
        new(17, "720p30"),
        new(18, "720p50"),
        new(19, "720p59"),
        new(20, "720p60"),
        new(21, "PAL"),
        new(22, "NTSC"),
        new(23, "PAL704"),
        new(24, "NTSC704")
    ];
    
    /// <summary>
    /// ConfigParameters are the parameters written to the config file 
    /// and then saved. The config file is already selected when the device
    /// enters DORRIVIO mode.
    /// Note, some parameter tags appear in multiple config files.
    /// </summary>
    [MemberNotNull(nameof(FrequencyParameter))]
    private CfpParameter[] BuildConfigParameters() 
    {
        // The returned entries are a mix of Config and Global groups, and the group decides which
        // write method sends them. "umod", "divm", "d4kc", "d4ke", "dipf", "dwid", "dgua", "dpol"
        // and "dpr1" are Config; the rest are Global. "dipf" is assigned to FrequencyParameter
        // inside the collection expression, so that property and the array element are the same
        // instance, and edits through either are seen by the writes.
        return
        [
            // Installation Section
            new CfpParameter("umod", ParameterPage.None, "Unit Mode", DorrivioParameterGroup.Config,
                [
                    new ParameterOption(0, "NarrowBand"),
                    new ParameterOption(1, "DVB-T"),
                    new ParameterOption(2, "UMVL")
                ]),
            new CfpParameter("unam", ParameterPage.None, "Unit Name", ParameterType.String, DorrivioParameterGroup.Global),
            new CfpParameter("divm", ParameterPage.None, "Diversity Mode", DorrivioParameterGroup.Config,
                [
                    new ParameterOption(0, "2 Way"),
                    new ParameterOption(1, "4 Way"),
                    new ParameterOption(2, "6 Way"),
                    new ParameterOption(3, "8 Way"),
                    new ParameterOption(4, "2x2 Way"),
                    new ParameterOption(5, "2x4 Way")
                ]),
            new CfpParameter("d4kc", ParameterPage.None, "Carrier Mode", DorrivioParameterGroup.Config,
                [
                    new ParameterOption(0, "Single Ped"),
                    new ParameterOption(1, "Dual Ped"),
                    new ParameterOption(2, "Dual Ped")
                ]),
            new CfpParameter("d4ke", ParameterPage.None, "Combiner Mode", DorrivioParameterGroup.Config,
                [
                    new ParameterOption(0, "Separated"),
                    new ParameterOption(1, "Combined")
                ]),
            new CfpParameter("ddcf", ParameterPage.None, "LO Frequency", ParameterType.Float, DorrivioParameterGroup.Global),
            new CfpParameter("dlos", ParameterPage.None, "LO Side", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Low Side"),
                    new ParameterOption(1, "High Side")
                ]),
            new CfpParameter("dlfa", ParameterPage.None, "LO Frequency A", ParameterType.Float, 
                DorrivioParameterGroup.Global),
            new CfpParameter("dlsa", ParameterPage.None, "LO Side A", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Low Side"),
                    new ParameterOption(1, "High Side")
                ]),
            new CfpParameter("dlfb", ParameterPage.None, "LO Frequency B", ParameterType.Float, 
                DorrivioParameterGroup.Global),
            new CfpParameter("dlsb", ParameterPage.None, "LO Side B", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Low Side"),
                    new ParameterOption(1, "High Side")
                ]),
            new CfpParameter("dlfc", ParameterPage.None, "LO Frequency C", ParameterType.Float, 
                DorrivioParameterGroup.Global),
            new CfpParameter("dlsc", ParameterPage.None, "LO Side C", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Low Side"),
                    new ParameterOption(1, "High Side")
                ]),
            new CfpParameter("dlfd", ParameterPage.None, "LO Frequency D", ParameterType.Float, 
                DorrivioParameterGroup.Global),
            new CfpParameter("dlsd", ParameterPage.None, "LO Side D", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Low Side"),
                    new ParameterOption(1, "High Side")
                ]),
            new CfpParameter("dlfe", ParameterPage.None, "LO Frequency E", ParameterType.Float, 
                DorrivioParameterGroup.Global),
            new CfpParameter("dlse", ParameterPage.None, "LO Side E", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Low Side"),
                    new ParameterOption(1, "High Side")
                ]),
            new CfpParameter("dlff", ParameterPage.None, "LO Frequency F", ParameterType.Float, 
                DorrivioParameterGroup.Global),
            new CfpParameter("dlsf", ParameterPage.None, "LO Side F", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Low Side"),
                    new ParameterOption(1, "High Side")
                ]),
            new CfpParameter("dlfg", ParameterPage.None, "LO Frequency G", ParameterType.Float, 
                DorrivioParameterGroup.Global),
            new CfpParameter("dlsg", ParameterPage.None, "LO Side G", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Low Side"),
                    new ParameterOption(1, "High Side")
                ]),
            new CfpParameter("dlfh", ParameterPage.None, "LO Frequency H", ParameterType.Float, 
                DorrivioParameterGroup.Global),
            new CfpParameter("dlsh", ParameterPage.None, "LO Side H", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Low Side"),
                    new ParameterOption(1, "High Side")
                ]),
            FrequencyParameter = new CfpParameter("dipf", ParameterPage.Receiver, "Demod Freq", ParameterType.Float,
                DorrivioParameterGroup.Config),
            new CfpParameter("glnb", ParameterPage.None, "LNB Phantom Power Enable", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Off"),
                    new ParameterOption(1, "On")
                ]),
            new CfpParameter("iloe", ParameterPage.None, "Enable Individual LO Settings", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Off"),
                    new ParameterOption(1, "On")
                ]),
            new CfpParameter("dwid", ParameterPage.Receiver, "Bandwidth", DorrivioParameterGroup.Config,
                [
                    new ParameterOption(0, "8 MHz"),
                    new ParameterOption(1, "7 MHz"),
                    new ParameterOption(2, "6 MHz"),
                    new ParameterOption(3, "2.5 MHz"),
                    new ParameterOption(4, "1.25 MHz")
                ]),
            new CfpParameter("dgua", ParameterPage.None, "Guard Interval", DorrivioParameterGroup.Config,
                [
                    new ParameterOption(0, "1/32"),
                    new ParameterOption(1, "1/16"),
                    new ParameterOption(2, "1/8"),
                    new ParameterOption(3, "1/4"),
                    new ParameterOption(4, "Auto")
                ]),
            new CfpParameter("dpol", ParameterPage.None, "Polarity", DorrivioParameterGroup.Config,
                [
                    new ParameterOption(0, "Normal"),
                    new ParameterOption(1, "Inverted"),
                    new ParameterOption(2, "Auto")
                ]),
            new CfpParameter("dcp1", ParameterPage.None, "Demod 1 DownConverter Preset", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Off")
                ]),
            new CfpParameter("dcp2", ParameterPage.None, "Demod 2 DownConverter Preset", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Off")
                ]),
            new CfpParameter("icom", ParameterPage.None, "IP Settings", ParameterType.String, DorrivioParameterGroup.Global),
            new CfpParameter("idhc", ParameterPage.None, "DHCP Enable", DorrivioParameterGroup.Global, OffOnOptions),
            new CfpParameter("vgm1", ParameterPage.Decode, "Genlock Mode", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Off (PCR)"),
                    new ParameterOption(1, "On"),
                    new ParameterOption(2, "Internal")
                ]),
            new CfpParameter("vgl1", ParameterPage.Decode, "Genlock Line Offset", ParameterType.Integer,
                DorrivioParameterGroup.Global),
            new CfpParameter("vgp1", ParameterPage.Decode, "Genlock Pixel Offset", ParameterType.Integer,
                DorrivioParameterGroup.Global),
            new CfpParameter("vbf1", ParameterPage.Decode, "Video Fail Mode", DorrivioParameterGroup.Global,
                [
                    new ParameterOption(0, "Freeze Frame"),
                    new ParameterOption(1, "Blue Screen")
                ]),
            new CfpParameter("dpr1", ParameterPage.Decode, "Default Program ID", ParameterType.String,
                DorrivioParameterGroup.Config)
        ];
    }
}
