/*
 * Holds the unit-wide configuration choices and, on each Poll, pushes the settings those choices
 * imply onto the receiver, decoder, IDU and both fibre modules through RequireValue. The receiver
 * mode (supmode) selects dual- or single-pedestal diversity settings, and the decode type
 * (dectype) decides whether a separate decoder is expected. Each device method branches on the
 * concrete receiver or decoder type, because the two families use different parameter names and
 * value formats. Initialise fills the parameters from the supervisor.params file or from defaults,
 * so Poll sees the stored choices. WriteGlobalParametersAsync saves them back once any has
 * changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using Serilog;

namespace CfpLibrary.SubSystems
{

    public class EpsilonSupervisor : SubSystemBase
    {
        /// <summary>
        /// Base folder for the parameter file; ParameterStoreFilename resolves one level above it.
        /// </summary>
        private readonly string _contentRootPath;
        public override string OwnerTag => "Super";
        public override CfpParameter[] StatusParameters { get; } = Array.Empty<CfpParameter>();

        /// <summary>
        /// Option values are the integers that IntValue returns. Poll reads supmode and dectype
        /// here; the other entries are only loaded and saved by this class.
        /// </summary>
        public override CfpParameter[] ConfigParameters { get; } =
        {
            new ("supmode", ParameterPage.General, "Receiver Mode", DorrivioParameterGroup.Global,
                new []
                {
                    new ParameterOption(0, "Dual-Pedestal"),
                    new ParameterOption(1, "Single-Pedestal (8W)"),
                    new ParameterOption(2, "Single-Pedestal (4W)")
                }),
            new ("supunam", ParameterPage.General, "Unit Name", ParameterType.String, DorrivioParameterGroup.Global),
            new CfpParameter("dectype", ParameterPage.Buildup, "Decode Type", DorrivioParameterGroup.Global,
                new ParameterOption[]
                {
                    new(0, "4K"),
                    new(1, "HD")
                }),
            new CfpParameter("screensave", ParameterPage.General, "Screen Saver", DorrivioParameterGroup.Global,
                new ParameterOption[]
                {
                    new(0, "1 Minute"),
                    new(1, "5 Minutes"),
                    new(2, "10 Minutes")
                }),
            new CfpParameter("supPlatform", ParameterPage.Advanced, "Platform", DorrivioParameterGroup.Global,
                new ParameterOption[]
                {
                    new(0, "CFP"),
                    new(1, "PI4")
                }),
            new("supReceiverType", ParameterPage.Buildup, "Receiver", DorrivioParameterGroup.Global,
                new ParameterOption[]
                {
                    new(0, "B330"),
                    new(1, "B380"),
                }),
            new("supDecoderType", ParameterPage.Buildup, "Decoder", DorrivioParameterGroup.Global,
                new ParameterOption[]
                {
                    new(0, "B110"),
                    new(1, "B150"),
                }),
            new("supCamCtrl", ParameterPage.Buildup, "Camera Control", DorrivioParameterGroup.Global,
                new ParameterOption[]
                {
                    new(0, "Not fitted"),
                    new(1, "Fitted"),
                }),
        };

        public EpsilonSupervisor(string contentRootPath)
        {
            _contentRootPath = contentRootPath;
        }

        /// <summary>
        /// Mode-specific diversity settings are applied first, then the common, LO, network and
        /// decoder settings. A supmode outside 0–2 matches no case, so only the later steps run.
        /// </summary>
        public void Poll(EpsilonSystem system)
        {
            // Modify parameters of the subsystems as required.

            switch (GetParameter("supmode").IntValue)
            {
                case 0:
                    ConfigureForDualPed(system.ReceiverDevice);
                    break;
                
                case 1:
                    ConfigureForSinglePed(system.ReceiverDevice, 8);
                    break;

                case 2:
                    ConfigureForSinglePed(system.ReceiverDevice, 4);
                    break;
            }

            RequireCommonSettings(system.ReceiverDevice, system.DecoderDevice);
            UpdateLOSettings(system.ReceiverDevice);

            UpdateIduSettings(system.Idu);
            UpdateRxSettings(system.ReceiverDevice);
            UpdateDecoderSettings(system.DecoderDevice);
            UpdateRfofSettings(system.FibreModule1);
            UpdateRfofSettings(system.FibreModule2);
        }

        private void UpdateDecoderSettings(DorrivioDecoder decoder)
        {
            if (decoder is DorrivioDecoder150)
            {
                decoder.GetParameter("iipa").RequireValue($"{decoder.IpAddress}/24");
                decoder.GetParameter("idhc").RequireValue("no");
            }
            else
            {
                decoder.GetParameter("iipa").RequireValue(decoder.IpAddress.ToString());
                decoder.GetParameter("imsk").RequireValue("255.255.255.0");
                decoder.GetParameter("idhc").RequireValue("0");
            }

            // Only report a decoder failure when we expect to have one.
            decoder.AlarmIfMissing = SeparateDecoderInstalled;
            decoder.GetParameter("ucid").RequireValue("058797");
        }

        /// <summary>
        /// True only when dectype is 0, the "4K" option; "HD" (1) means no separate decoder is
        /// expected, so the decoder's missing alarm is turned off.
        /// </summary>
        public bool SeparateDecoderInstalled => GetParameter("dectype").IntValue == 0;

        /// <summary>
        /// The D380 uses the prefix form; other receivers get one combined "address,mask,gateway"
        /// string whose gateway matches the one set on the IDU and fibre modules.
        /// </summary>
        private void UpdateRxSettings(DorrivioReceiver rx)
        {
            if (rx is ReceiverD380)
            {
                rx.GetParameter("iipa").RequireValue($"{rx.IpAddress}/24");
                rx.GetParameter("idhc").RequireValue("no");
            }
            else
            {
                rx.GetParameter("icom").RequireValue($"{rx.IpAddress},255.255.255.0,10.87.68.7");
                rx.GetParameter("idhc").RequireValue("0");
            }

            rx.SeparateDecoderInstalled = SeparateDecoderInstalled;
        }

        /// <summary>
        /// Every value is fixed except the IDU's own address. The mask and gateway match the /24
        /// network used for the receiver and decoder.
        /// </summary>
        private void UpdateIduSettings(IduSubSystem idu)
        {
            idu.GetParameter("tiam").RequireValue(idu.IpAddress.ToString());
            idu.GetParameter("tian").RequireValue("255.255.255.0");
            idu.GetParameter("tiag").RequireValue("10.87.68.7");
            idu.GetParameter("tiav").RequireValue("120");
            idu.GetParameter("ticv").RequireValue("0");
            idu.GetParameter("trtc").RequireValue("2"); // TS/RF output connector
            idu.GetParameter("tia1").RequireValue("0.0.0.0");
            idu.GetParameter("tia2").RequireValue("0.0.0.0");
            idu.GetParameter("tia3").RequireValue("0.0.0.0");
            idu.GetParameter("tcol").RequireValue("1"); // Colors to Grey scale
            idu.GetParameter("trs2").RequireValue("0");
            idu.GetParameter("tcn1").RequireValue("0"); // Connector Setting 1 (selector)
            idu.GetParameter("tcn2").RequireValue("0"); // Connector Setting 2
            idu.GetParameter("tcn3").RequireValue("0"); // Connector Setting 3
        }

        /// <summary>
        /// Applies only the address, mask and gateway; Poll calls this once for each of the two
        /// fibre modules.
        /// </summary>
        private void UpdateRfofSettings(RFOverFibreModule rfofModule)
        {
            rfofModule.GetParameter("tiam").RequireValue(rfofModule.IpAddress.ToString());
            rfofModule.GetParameter("tian").RequireValue("255.255.255.0");
            rfofModule.GetParameter("tiag").RequireValue("10.87.68.7");
        }

        /// <summary>
        /// The receiver's LO mode is required before CheckSlaveParameters runs on the supervisor's
        /// own LO frequency and side parameters. The D380 also gets a fixed "9V" glnb value.
        /// </summary>
        private void UpdateLOSettings(ISubSystem receiver)
        {
            if (receiver is ReceiverD380)
            {
                receiver.GetParameter("iloe").RequireValue("manual"); // Internal/External LO
                receiver.GetParameter("glnb").RequireValue("9V");
            }
            else
            {
                receiver.GetParameter("iloe").RequireValue("1"); // Internal/External LO
            }

            GetParameter("suplo1").CheckSlaveParameters();
            GetParameter("suplo2").CheckSlaveParameters();
            GetParameter("supside1").CheckSlaveParameters();
            GetParameter("supside2").CheckSlaveParameters();
        }

        /// <summary>
        /// dsel is required on both paths; the D380 path returns early, so umod, dcp1 and dcp2 are
        /// only set on other receivers.
        /// </summary>
        private void RequireCommonSettings(ISubSystem receiver, ISubSystem decoder)
        {
            if (receiver is ReceiverD380)
            {
                decoder.GetParameter("dsel").RequireValue("1"); // Input
                return;
            }

            receiver.GetParameter("umod").RequireValue("1"); // Upconv mode
            receiver.GetParameter("dcp1").RequireValue("0");
            receiver.GetParameter("dcp2").RequireValue("0");
            decoder.GetParameter("dsel").RequireValue("1"); // Input
        }

        /// <summary>
        /// On the D380, "dvbt1x8" is used whatever diversityWays is, so mode 2 (4W) gives the same
        /// d4kc as mode 1. On other receivers, 8 maps divm to "3" and any other count to "1".
        /// </summary>
        private void ConfigureForSinglePed(ISubSystem receiver, int diversityWays)
        {
            if (receiver is ReceiverD380)
            {
                receiver.GetParameter("d4kc").RequireValue("dvbt1x8");
                return;
            }

            receiver.GetParameter("d4ke").RequireValue("0");
            receiver.GetParameter("d4kc").RequireValue("0");
            receiver.GetParameter("divm").RequireValue(diversityWays == 8 ? "3" : "1");
        }

        /// <summary>
        /// Counterpart of ConfigureForSinglePed: the D380 takes a single combined d4kc string, and
        /// other receivers set d4ke and d4kc to "1" with divm "5".
        /// </summary>
        private void ConfigureForDualPed(ISubSystem receiver)
        {
            if (receiver is ReceiverD380)
            {
                receiver.GetParameter("d4kc").RequireValue("dvbt1x4dp");
                return;
            }

            receiver.GetParameter("d4ke").RequireValue("1");
            receiver.GetParameter("d4kc").RequireValue("1");
            receiver.GetParameter("divm").RequireValue("5");
        }

        /// <summary>
        /// Each tag reads its stored value, with the second argument as the fallback passed to
        /// store.GetValue. Defaults are 0 for supmode, meaning dual-pedestal, and 1720 for both LO
        /// frequencies.
        /// </summary>
        public override void Initialise(ICfpApplication system)
        {
            var store = new ParameterStore(ParameterStoreFilename);
            store.Load();
            LoadParameter(store, "supmode", "0");
            LoadParameter(store, "suplo1", "1720");
            LoadParameter(store, "suplo2", "1720");
            LoadParameter(store, "supside1", "0");
            LoadParameter(store, "supside2", "0");
            LoadParameter(store, "supunam", "Epsilon");
            LoadParameter(store, "dectype", "0");
            LoadParameter(store, "screensave", "1");
            LoadParameter(store, "supPlatform", "0");
            LoadParameter(store, "supReceiverType", "0");
            LoadParameter(store, "supDecoderType", "1");
            LoadParameter(store, "supCamCtrl", "1");
            LoadParameter(store, "supFibreCount", "2");
        }

        private void LoadParameter(ParameterStore store, string tag, string defaultValue)
        {
            GetParameter(tag).LoadValue(store.GetValue(tag, defaultValue));
        }

        /// <summary>
        /// Path.Combine keeps the ".." literally, so with a content root of /app/content the path
        /// is /app/content/../supervisor.params, which refers to /app/supervisor.params.
        /// </summary>
        public string ParameterStoreFilename => Path.Combine(_contentRootPath, "..", "supervisor.params");

        /// <summary>
        /// Nothing is sent to a device here; persistence of these parameters happens in
        /// WriteGlobalParametersAsync.
        /// </summary>
        public override Task WriteConfigParametersAsync() => Task.CompletedTask;

        /// <summary>
        /// One changed parameter triggers a rewrite of every config parameter into a new store. The
        /// write flags are cleared only after Save returns, so if saving throws, the flags stay set
        /// and the next call tries again.
        /// </summary>
        public override Task WriteGlobalParametersAsync()
        {
            if (ConfigParameters.Any(p => p.NeedsSaving))
            {
                var store = new ParameterStore(ParameterStoreFilename);
                foreach (var p in ConfigParameters)
                {
                    Log.Information("SupWrite: {Tag} : {Value}", p.Tag, p.TransmitValue);
                    store.SetValue(p.Tag, p.TransmitValue);
                }

                store.Save();

                ClearWriteFlags(ConfigParameters);
            }

            return Task.CompletedTask; // we have nothing to write to a unit / device.
        }
        
        public override Task UpdateStatusParametersAsync() => Task.CompletedTask; // no status parameters to report on.

        public override string Name => "System";
        /// <summary>
        /// Always reported as present, since this subsystem has no hardware to detect.
        /// </summary>
        public override bool IsPresent => true;

        /// <summary>
        /// The class holds only a path string and parameter arrays, so there is nothing to release.
        /// </summary>
        public override void Dispose()
        {
            
        }
    }
}
