/*
 * Drives an RF over fibre unit through a transport, exposing module-type and fibre status readings
 * plus radio and network settings. The constructor builds both parameter arrays once. The
 * module-type parameter's post-read action shows or hides the fibre-only status entries by slot
 * type. Writing sends each config parameter marked for saving by its tag, then a final tsav write,
 * and clears the save flags only after every send completes. Helper methods turn the fault and
 * level readings of channel index 0 (and of any other index, read as the second fibre) into a
 * fault flag and a 0–100 bar value.
 */
using CfpLibrary.DORRIVIO;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using Serilog;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace CfpLibrary.SubSystems
{
    public class RFOverFibreModule : ConnectedSubSystem
    {
        private readonly string _name;

        public override string OwnerTag => _name;

        public CfpParameter TransmitFrequencyParameter { get; set; }

        public RFOverFibreModule(string name, ParameterPage page, ITransport transport, IPAddress ipAddress) : base(transport, ipAddress)
        {
            _name = name;

            // Make sure we don't capture or log this
            transport.EnableTrace = false;

            // Both arrays must be built in the constructor because the properties are get-only.
            // Building the config array also assigns TransmitFrequencyParameter.
            StatusParameters = BuildStatusParameters(page);
            ConfigParameters = BuildConfigParameters(page);
        }

        public override void Initialise(ICfpApplication system)
        {
        }

        public override async Task WriteConfigParametersAsync()
        {
            // Snapshotted into a list, so the same set of parameters is sent and then has its
            // flags cleared.
            var parameters = ConfigParameters.Where(p => p.NeedsSaving).ToList();
            if (parameters.Count == 0)
            {
                return;
            }
            foreach (var parameter in parameters)
            {
                Log.Information("RFoFWrite: {Tag} : {Value}", parameter.Tag, parameter.TransmitValue);
                await _transport.SendCommandAsync(CommandDirection.Write, parameter.Tag, parameter.TransmitValue);
            }
            // Sent only when at least one parameter was written. If any send throws,
            // ClearWriteFlags is skipped and the parameters stay marked for the next attempt.
            await _transport.SendCommandAsync(CommandDirection.Write, "tsav", "1");
            ClearWriteFlags(parameters);
        }

        public override Task WriteGlobalParametersAsync()
        {
            return Task.CompletedTask;
        }

        public override CfpParameter[] StatusParameters { get; }

        /// <summary>
        /// A module type of 0 shows the fibre status entries and 1 hides them. Any other value,
        /// such as -1, leaves their visibility as it was. Unknown tags would yield fresh
        /// placeholders, so changes to them would be lost.
        /// </summary>
        private void UpdateStatusParametersForSlots()
        {
            var slotType = GetParameter("thed").IntValue;
            switch (slotType)
            {
                case 0:
                    // Slot fitted with fiber module
                    GetParameter("fdb1").Hidden = false;
                    GetParameter("fdb2").Hidden = false;
                    GetParameter("fal1").Hidden = false;
                    GetParameter("fal2").Hidden = false;
                    GetParameter("fhok").Hidden = false;
                    GetParameter("fdcf").Hidden = false;
                    GetParameter("flos").Hidden = false;
                    break;
                case 1:
                    // Coax module fitted
                    GetParameter("fdb1").Hidden = true;
                    GetParameter("fdb2").Hidden = true;
                    GetParameter("fal1").Hidden = true;
                    GetParameter("fal2").Hidden = true;
                    GetParameter("fhok").Hidden = true;
                    GetParameter("fdcf").Hidden = true;
                    GetParameter("flos").Hidden = true;
                    break;
            }
        }

        private CfpParameter[] BuildStatusParameters(ParameterPage page)
        {
            return new CfpParameter[]
            {
                new CfpParameter("thed", ParameterPage.None, "Module Type", DorrivioParameterGroup.Status, new ParameterOption[]
                {
                new ParameterOption(-1, "Unavailable"),
                new ParameterOption(0, "Fiber Card"),
                new ParameterOption(1, "Coax Card")
                })
                {
                   // Runs after each read of thed so visibility follows the fitted module type.
                   PostReadAction = new BasicPostReadAction(UpdateStatusParametersForSlots)
                },

                new CfpStatusParameter<string>("fdb1", page, "Fibre Level 1 (dBm)")
                {
                    Hidden = true
                },
                new CfpStatusParameter<string>("fdb2", page, "Fibre Level 2 (dBm)")
                {
                    Hidden = true
                },
                new CfpParameter("fal1", page, "Fibre 1 Fault", DorrivioParameterGroup.Status, new ParameterOption[]
                {
                    new ParameterOption(0, "Fiber OK"),
                    new ParameterOption(1, "Fault !")
                })
                {
                    Hidden = true
                },
                new CfpParameter("fal2", page, "Fibre 2 Fault", DorrivioParameterGroup.Status, new ParameterOption[]
                {
                    new ParameterOption(0, "Fiber OK"),
                    new ParameterOption(1, "Fault !")
                })
                {
                    Hidden = true
                },
                new CfpParameter("fhok", page, "Head Connection", DorrivioParameterGroup.Status, new ParameterOption[]
                {
                    new ParameterOption(0, "No cable connected"),
                    new ParameterOption(1, "Head detected")
                })
                {
                    Hidden = true
                },
                new CfpStatusParameter<int>("fdcf", page, "Head Downconvert LO Frequency")
                {
                    Hidden = true
                },
                new CfpParameter("flos", page, "Head Downconvert LO Side", DorrivioParameterGroup.Status, new ParameterOption[]
                {
                    new ParameterOption(0, "Low Side"),
                    new ParameterOption(1, "High Side")
                })
                {
                    Hidden = true
                },
            };
        }

        public override CfpParameter[] ConfigParameters { get; }

        /// <summary>
        /// The attribute tells nullable analysis that TransmitFrequencyParameter is assigned here,
        /// since the assignment sits inside the array initialiser.
        /// </summary>
        [MemberNotNull(nameof(TransmitFrequencyParameter))]
        private CfpParameter[] BuildConfigParameters(ParameterPage page)
        {
            return new CfpParameter[]
            {
                new CfpParameter("ttxp", page, "Radio Tx Power (mW)", DorrivioParameterGroup.Global, new ParameterOption[]
                {
                    new ParameterOption(0, "Off"),
                    new ParameterOption(100, "100mW"),
                    new ParameterOption(200, "200mW"),
                    new ParameterOption(500, "500mW"),
                    new ParameterOption(1000, "1000mW"),
                }),

                TransmitFrequencyParameter = // Keep this parameter somewhere for cross-checking
                new CfpParameter("tfre", page, "Transmit Frequency (MHz)",  ParameterType.Float, DorrivioParameterGroup.Global)  { ForceDecimalFraction = true },

                new CfpParameter("tiam", ParameterPage.None, "IP Address", ParameterType.IPAddress, DorrivioParameterGroup.Global),
                new CfpParameter("tian", ParameterPage.None, "IP Mask", ParameterType.IPAddress, DorrivioParameterGroup.Global),
                new CfpParameter("tiag", ParameterPage.None, "IP Gateway", ParameterType.IPAddress, DorrivioParameterGroup.Global),
            };
        }

        /// <summary>
        /// Index 0 reads fal1 and any other index reads fal2. Any nonzero value counts as a fault.
        /// </summary>
        public bool IsFaulty(int channelIndex)
        {
            var faultTag = channelIndex == 0 ? "fal1" : "fal2";
            var statusValue = GetParameter(faultTag).IntValue;
            return statusValue != 0; // On our units 0 == ok, 1 == error
        }

        public int GetFibreLevelBarGraphPercentage(int channelIndex)
        {
            var levelTag = channelIndex == 0 ? "fdb1" : "fdb2";
            var levelDbm = GetParameter(levelTag).FloatValue;
            const double minPower = -11;
            const double maxPower = 2;
            // The level range -11 to 2 dBm maps to 0–100. For example, -4.5 dBm gives 6.5 / 13 =
            // 0.5, so 50.
            var percentagePower = (levelDbm - minPower) / (maxPower - minPower);
            // Clamped before scaling, so -20 dBm gives 0 and 5 dBm gives 100. The cast truncates,
            // so 0.499 gives 49.
            var barValue = (int)(Math.Max(0, Math.Min(1, percentagePower)) * 100);
            return barValue;
        }
    }
}
