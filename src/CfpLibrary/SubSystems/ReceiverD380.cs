/*
 * Models a receiver reached through an ITransport at an IP address. Its configurable and status
 * values are tables of CfpParameter entries, and global values move to and from the device through
 * a MashHelper built on the same transport. The constructor builds the configuration table, which
 * also sets FrequencyParameter, so both exist before any read or write. Reads go through
 * DoParameterReadAsync. Global writes go through WriteGlobalParametersAsync, which sends only
 * entries flagged both as needing saving and as mash parameters, then clears their flags.
 * StatusParameters hides Decode-page entries when a separate decoder is installed.
 */
using CfpLibrary.DORRIVIO;
using CfpLibrary.Parameters;
using Serilog;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace CfpLibrary.SubSystems
{
    /// <summary>
    /// Adds to DorrivioReceiver the D380 parameter tables, and routes every parameter read and
    /// every global write through MashHelper; writing local configuration does nothing here.
    /// </summary>
    public class ReceiverD380 : DorrivioReceiver
    {
        #region Constructor

        /// <summary>
        /// Built on the same transport the base class was given, so mash reads and writes use that
        /// same transport object.
        /// </summary>
        private readonly MashHelper _mashHelper;

        /// <summary>
        /// Passes the transport and device address on to the base class, then prepares the helper
        /// and the configuration table in that order.
        /// </summary>
        public ReceiverD380(ITransport transport, IPAddress ipAddress)
            : base(transport, ipAddress)
        {
            // The helper must exist before any read or write override runs, because
            // DoParameterReadAsync and WriteGlobalParametersAsync use it without a null check.
            _mashHelper = new MashHelper(transport);
            // ConfigParameters is get-only, so this is the only place it can be set. Building the
            // table also assigns FrequencyParameter, which lets nullable analysis treat that
            // property as set once the constructor ends.
            ConfigParameters = BuildConfigParameters();
        }

        #endregion Constructor

        #region Overrides

        /// <summary>
        /// Fixed model tag, the same for every instance of this class.
        /// </summary>
        public override string OwnerTag => "D380";

        /// <summary>
        /// Overridden as a no-op: a caller writing local configuration gets an already completed
        /// task, and nothing is sent to the device.
        /// </summary>
        public override Task WriteConfigParametersAsync()
        {
            // We don't have any local parameters to write to the receiver.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the configuration entries that are both changed and mash-backed, then marks them
        /// as saved.
        /// </summary>
        public override async Task WriteGlobalParametersAsync()
        {
            // Both conditions must hold. For example, an entry with NeedsSaving true but
            // IsMashParameter false is not sent and keeps its flag. ToList takes a snapshot, so
            // the same entries that are written are the ones cleared afterwards.
            var parameters = ConfigParameters.Where(p => p.NeedsSaving && p.IsMashParameter).ToList();

            // When nothing is selected, the zero count is logged and the method returns without
            // calling the helper, so no empty write reaches the device.
            if (parameters.Count == 0)
            {
                Log.Information(": WriteGlobal FAILED: ({Count} parameters)", parameters.Count);
                return;
            }

            Log.Information(": WriteGlobal: ({Count} parameters)", parameters.Count);
            await _mashHelper.WriteMashParameters(parameters);
            // Flags are cleared only after the awaited write completes. If WriteMashParameters
            // throws, this line is skipped and the entries keep NeedsSaving, so a later call
            // selects them again.
            ClearWriteFlags(parameters);
        }

        /// <summary>
        /// Every read the base class requests is handled by the mash helper, whatever page or group
        /// the entries belong to.
        /// </summary>
        protected override async Task DoParameterReadAsync(IList<CfpParameter> parameters)
        {
            await _mashHelper.ReadMashParameters(parameters);
        }

        /// <summary>
        /// Returns the status table, leaving out Decode-page entries when SeparateDecoderInstalled
        /// is true.
        /// </summary>
        public override CfpParameter[] StatusParameters
        {
            // When the flag is set, each read builds a new filtered array. When it is clear, the
            // shared field itself is returned, so a caller that writes into that array changes
            // what later reads see.
            get { return SeparateDecoderInstalled
                ? _statusParameters.Where(p => p.Page != ParameterPage.Decode).ToArray()
                : _statusParameters; }
        }

        #endregion Overrides

        #region Parameter Definitions

        /// <summary>
        /// Assigned inside BuildConfigParameters from the "dipf" entry at the point where that
        /// entry is placed in the configuration array. The protected setter lets subclasses replace
        /// it.
        /// </summary>
        public override CfpParameter FrequencyParameter { get; protected set; }
        /// <summary>
        /// Filled once by the constructor from BuildConfigParameters and never reassigned, since
        /// the property has no setter.
        /// </summary>
        public override CfpParameter[] ConfigParameters { get; }
        /// <summary>
        /// Each entry gives a short code, a category, a device path, a display page, a label, a
        /// value type and a group. Inputs A to D map to demodulator 0 inputs 0 to 3, and E to H map
        /// to demodulator 1 inputs 0 to 3; for example, "snrf" uses /demodulator/1/input/1/snr. The
        /// "icom" entry is the only one here in the Config group rather than Status.
        /// </summary>
        private CfpParameter[] _statusParameters = new CfpParameter[]
        {
            new("icom", "network",    "/device/0/ip/0/address",          ParameterPage.None,        "IP Settings",           ParameterType.String,  DorrivioParameterGroup.Config   ),

            new("sgua", "rx",         "/demodulator/0/guard",            ParameterPage.Receiver,    "Guard Interval",        ParameterType.String,  DorrivioParameterGroup.Status   ),
            new("dmod", "rx",         "/demodulator/0/constellation",    ParameterPage.Receiver,    "Constellation",         ParameterType.String,  DorrivioParameterGroup.Status   ),
            new("dfec", "rx",         "/demodulator/0/fec",              ParameterPage.Receiver,    "FEC Rate",              ParameterType.String,  DorrivioParameterGroup.Status   ),
            
            new("dina", "rx",         "/demodulator/0/input/0/level",    ParameterPage.SignalStats, "Input Level A",         ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("dinb", "rx",         "/demodulator/0/input/1/level",    ParameterPage.SignalStats, "Input Level B",         ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("dinc", "rx",         "/demodulator/0/input/2/level",    ParameterPage.SignalStats, "Input Level C",         ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("dind", "rx",         "/demodulator/0/input/3/level",    ParameterPage.SignalStats, "Input Level D",         ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("dine", "rx",         "/demodulator/1/input/0/level",    ParameterPage.SignalStats, "Input Level E",         ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("dinf", "rx",         "/demodulator/1/input/1/level",    ParameterPage.SignalStats, "Input Level F",         ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("ding", "rx",         "/demodulator/1/input/2/level",    ParameterPage.SignalStats, "Input Level G",         ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("dinh", "rx",         "/demodulator/1/input/3/level",    ParameterPage.SignalStats, "Input Level H",         ParameterType.Float,   DorrivioParameterGroup.Status   ),

            new("snra", "rx",         "/demodulator/0/input/0/snr",      ParameterPage.SNRStats, "SNR Input A",               ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("snrb", "rx",         "/demodulator/0/input/1/snr",      ParameterPage.SNRStats, "SNR Input B",               ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("snrc", "rx",         "/demodulator/0/input/2/snr",      ParameterPage.SNRStats, "SNR Input C",               ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("snrd", "rx",         "/demodulator/0/input/3/snr",      ParameterPage.SNRStats, "SNR Input D",               ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("snre", "rx",         "/demodulator/1/input/0/snr",      ParameterPage.SNRStats, "SNR Input E",               ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("snrf", "rx",         "/demodulator/1/input/1/snr",      ParameterPage.SNRStats, "SNR Input F",               ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("snrg", "rx",         "/demodulator/1/input/2/snr",      ParameterPage.SNRStats, "SNR Input G",               ParameterType.Float,   DorrivioParameterGroup.Status   ),
            new("snrh", "rx",         "/demodulator/1/input/3/snr",      ParameterPage.SNRStats, "SNR Input H",               ParameterType.Float,   DorrivioParameterGroup.Status   ),
            
            new("dpre", "rx",         "/demodulator/0/errors/pre",       ParameterPage.Receiver, "BER Pre-Viterbi",        ParameterType.Integer, DorrivioParameterGroup.Status),
            new("dpos", "rx",         "/demodulator/0/errors/post",      ParameterPage.Receiver, "BER Post-Viterbi",       ParameterType.Integer, DorrivioParameterGroup.Status),
            new("dpkt", "network",    "/device/0/statistics/rx/errors",  ParameterPage.General,  "Packet Errors",         ParameterType.Integer, DorrivioParameterGroup.Status),
            
            new("gser", "unit",       "/esn",                            ParameterPage.General,  "Serial Number",         ParameterType.String,  DorrivioParameterGroup.Status   ),
        };

        #endregion Parameter Definitions

        #region Methods

        /// <summary>
        /// The attribute tells nullable analysis that FrequencyParameter is non-null after this
        /// call. That holds because the array initializer assigns it before the method returns.
        /// </summary>
        [MemberNotNull(nameof(FrequencyParameter))]
        private CfpParameter[] BuildConfigParameters()
        {
            // Entries with options omit the value type and list allowed device values with their
            // display text; "dpol" uses integers 0, 1 and 2, while the others use strings.
            // Individual LO entries A to H map to indices 0 to 7. "iloe" offers "manual" and
            // "individual", matching the two downconverter path groups. "unam" uses a shorter
            // constructor with no category or path. The IP entries use /device/1 paths, while the
            // status table's "icom" reads /device/0.
            var parameters = new CfpParameter[]
            {
                new("unam", ParameterPage.None,        "Unit Name",                  ParameterType.String,                DorrivioParameterGroup.Global),

                // Converter
                new("ddcf", "rx", "/downconverter/manual/lo",                        ParameterPage.None,        "LO Frequency",          ParameterType.Float,                  DorrivioParameterGroup.Global),
                new("dlos", "rx", "/downconverter/manual/side",                      ParameterPage.None,        "LO Side",               DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("low",        "Low Side"),
                    new ("high",       "High Side")
                }),

                // Global Individual Converter Params
                new("dlfa", "rx",         "/downconverter/individual/0/lo",    ParameterPage.None,        "LO Frequency A",         ParameterType.Float,                  DorrivioParameterGroup.Global),
                new("dlsa", "rx",         "/downconverter/individual/0/side",  ParameterPage.None,        "LO Side A",              DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("low",   "Low Side"),
                    new ("high",  "High Side")
                }),

                new("dlfb", "rx",         "/downconverter/individual/1/lo",    ParameterPage.None,        "LO Frequency B",         ParameterType.Float,                  DorrivioParameterGroup.Global),
                new("dlsb", "rx",         "/downconverter/individual/1/side",  ParameterPage.None,        "LO Side B",              DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("low",   "Low Side"),
                    new ("high",  "High Side")
                }),

                new("dlfc", "rx",         "/downconverter/individual/2/lo",    ParameterPage.None,        "LO Frequency C",         ParameterType.Float,                  DorrivioParameterGroup.Global),
                new("dlsc", "rx",         "/downconverter/individual/2/side",  ParameterPage.None,        "LO Side C",              DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("low",   "Low Side"),
                    new ("high",  "High Side")
                }),

                new("dlfd", "rx",         "/downconverter/individual/3/lo",    ParameterPage.None,        "LO Frequency D",         ParameterType.Float,                  DorrivioParameterGroup.Global),
                new("dlsd", "rx",         "/downconverter/individual/3/side",  ParameterPage.None,        "LO Side D",              DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("low",   "Low Side"),
                    new ("high",  "High Side")
                }),

                new("dlfe", "rx",         "/downconverter/individual/4/lo",    ParameterPage.None,        "LO Frequency E",         ParameterType.Float,                  DorrivioParameterGroup.Global),
                new("dlse", "rx",         "/downconverter/individual/4/side",  ParameterPage.None,        "LO Side E",              DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("low",   "Low Side"),
                    new ("high",  "High Side")
                }),

                new("dlff", "rx",         "/downconverter/individual/5/lo",    ParameterPage.None,        "LO Frequency F",         ParameterType.Float,                  DorrivioParameterGroup.Global),
                new("dlsf", "rx",         "/downconverter/individual/5/side",  ParameterPage.None,        "LO Side F",              DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("low",   "Low Side"),
                    new ("high",  "High Side")
                }),

                new("dlfg", "rx",         "/downconverter/individual/6/lo",    ParameterPage.None,        "LO Frequency G",         ParameterType.Float,                  DorrivioParameterGroup.Global),
                new("dlsg", "rx",         "/downconverter/individual/6/side",  ParameterPage.None,        "LO Side G",              DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("low",   "Low Side"),
                    new ("high",  "High Side")
                }),

                new("dlfh", "rx",         "/downconverter/individual/7/lo",    ParameterPage.None,        "LO Frequency H",         ParameterType.Float,                  DorrivioParameterGroup.Global),
                new("dlsh", "rx",         "/downconverter/individual/7/side",  ParameterPage.None,        "LO Side H",              DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("low",   "Low Side"),
                    new ("high",  "High Side")
                }),

                // RF Params
                new("glnb", "rx", "/downconverter/power",                                ParameterPage.None,        "LNB Phantom Power Enable",        DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("disabled",      "Disabled"),
                    new ("9V",            "9.0V"),
                    new ("12V",           "12.0V")
                }),

                new("iloe", "rx", "/downconverter/type",                                ParameterPage.None,     "Enable Individual LO Settings",        DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("manual",      "Manual"),
                    new ("individual",  "Individual")
                }),

                // D380 Individual
                new("dwid", "rx", "/demodulator1/dvbt/bandwidth",                       ParameterPage.Receiver,    "Bandwidth",               DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("5.0",       "5.0 MHz"),
                    new ("6.0",       "6.0 MHz"),
                    new ("7.0",       "7.0 MHz"),
                    new ("8.0",       "8.0 MHz"),
                }),

                new("dgua", "rx", "/demodulator1/dvbt/guard",                       ParameterPage.Receiver,    "Guard Interval",               DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("1/4",       "1/4"),
                    new ("1/8",       "1/8"),
                    new ("1/16",      "1/16"),
                    new ("1/32",      "1/32"),
                    new ("auto",      "Auto")

                }),

                new("d4kc", "unit", "/mode",                                     ParameterPage.None,        "Carrier Mode",               DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("dvbt1x8",   "1x8 Single Ped"),
                    new ("dvbt2x4",   "2x4 Single Ped"),
                    new ("dvbt1x4dp", "Dual Ped")
                }),

                new("dpol", "rx", "/demodulator1/dvbt/polarity",                 ParameterPage.None,        "Polarity",               DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new (0,           "Normal"),
                    new (1,           "Inverted"),
                    new (2,           "Auto")
                }),

                FrequencyParameter = new("dipf", "rx", "/demodulator1/frequency",    ParameterPage.Receiver,        "Demod Freq",               ParameterType.Float, DorrivioParameterGroup.Global),

                new("iipa", "network", "/device/1/ip/0/address",                    ParameterPage.None,        "IP Address",               ParameterType.String,                 DorrivioParameterGroup.Global),
                new("igwa", "network", "/device/1/ip/0/gateway",                    ParameterPage.None,        "IP Default Gateway",       ParameterType.String,                 DorrivioParameterGroup.Global),
                new("idhc", "network", "/device/1/dhcp",                            ParameterPage.None,        "DHCP Enable",              DorrivioParameterGroup.Global,             new ParameterOption[]
                {
                    new ("yes",   "Yes"),
                    new ("ipv6",  "IPv6 only"),
                    new ("ipv4",  "IPv4 only"),
                    new ("no",    "No")
                })
            };

            // Each call builds a new array, but the method is called only from the constructor, so
            // ConfigParameters and FrequencyParameter come from the same build.
            return parameters;
        }

        #endregion Methods
    }
}
