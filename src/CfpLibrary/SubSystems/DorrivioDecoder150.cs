/*
 * Describes the B150 decoder, which is read and written through a MashHelper built on the same
 * keyed transport rather than by single tag commands. Most parameters carry a module name and a
 * path inside that module, and their option values are device strings rather than integer codes.
 * Reads and global writes are both handed to the helper, and after a write the sent parameters
 * have their saving flags cleared. Initialisation registers four alarms. One of them also sets the
 * svd1 status value from the raw svd value whenever it is evaluated.
 */
using CfpLibrary.Alarms;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Net;

namespace CfpLibrary.SubSystems;

public class DorrivioDecoder150(
    [FromKeyedServices(TransportType.Mash)]ITransport transport,
    IPAddress ipAddress)
    : DorrivioDecoder(transport, ipAddress)
{
	/// <summary>
	/// Built from the primary-constructor transport, so reads and writes go through one helper
	/// instance held by this object.
	/// </summary>
	private readonly MashHelper _mashHelper = new(transport);

    public override string OwnerTag => "B150";
    public override bool SupportsBars => true;

    #region Parameters

    /// <summary>
    /// Unlike the B110 table, svf1 here is a free string taken from the SDI output standard. svd1
    /// has no module or path; its value is set by the transmitter alarm below.
    /// </summary>
    public override CfpParameter[] StatusParameters { get; } =
    [
        /* 
         * These parameters are inconsistent on this unit.
         * For video format, you choose decoder or pattern for SDI.
         */
        new CfpParameter("svf1", "sdi", "/output/0/standard", ParameterPage.General, "Video Format",
            ParameterType.String,
            DorrivioParameterGroup.Status),
        new CfpParameter("preview", "sdi", "/output/0/preview", ParameterPage.None, "Preview URL",
            ParameterType.String,
            DorrivioParameterGroup.Status),
        new CfpParameter("sdiRate", "sdi", "/output/0/rate", ParameterPage.Decode, "SDI Link Rate",
            DorrivioParameterGroup.Status,
            new ParameterOption("12G", "11.88Gbps 12G-SDI"),
            new ParameterOption("6G", "5.94Gbps 6G-SDI"),
            new ParameterOption("3G", "2.97Gbps 3G-SDI"),
            new ParameterOption("HD", "1.485Gbps HD-SDI"),
            new ParameterOption("SD", "270Mbps SD-SDI")),

        new CfpParameter("svd", "video", "/decoder", ParameterPage.None, "Video Decode Status",
            ParameterType.List, DorrivioParameterGroup.Status),

        new CfpParameter("svd1", ParameterPage.Decode, "Video Decode Status",
            DorrivioParameterGroup.Status,
            new ParameterOption(0, "Decode Fail"),
            new ParameterOption(1, "Decode OK")),

        new CfpParameter("vchr", "video", "/decoder/0/chroma", ParameterPage.Decode, "Chroma Format",
            DorrivioParameterGroup.Status,
            new ParameterOption("4:0:0", "4:0:0"),
            new ParameterOption("4:2:0", "4:2:0"),
            new ParameterOption("4:2:2", "4:2:2"),
            new ParameterOption("unknown", "Unknown")),

        new CfpParameter("vgst", "genlock", "/input/state", ParameterPage.Decode, "Genlock State",
            DorrivioParameterGroup.Status,
            new ParameterOption("error", "Error"),
            new ParameterOption("locked", "Locked"),
            new ParameterOption("reset", "Reset")),

        new CfpParameter("gesn", "unit", "/esn", ParameterPage.General, "Serial Number",
            ParameterType.String,
            DorrivioParameterGroup.Status),
        new CfpParameter("sswv", "unit", "/firmware/version", ParameterPage.General, "Software Version",
            ParameterType.String,
            DorrivioParameterGroup.Status),
        new CfpParameter("glmk0", "licence", "/features/0/state", ParameterPage.None, "Licence m50decoder",
            ParameterType.String,
            DorrivioParameterGroup.Status),
        new CfpParameter("glmk1", "licence", "/features/1/state", ParameterPage.None, "Licence uhd",
            ParameterType.String,
            DorrivioParameterGroup.Status),
        new CfpParameter("glmk", "licence", "/features", ParameterPage.General, "Licence Mask",
            ParameterType.List,
            DorrivioParameterGroup.Status)
    ];

    /// <summary>
    /// Option values here are device strings such as external or quad rather than integer codes.
    /// Only dsel and ucid have no module or path.
    /// </summary>
    public override CfpParameter[] ConfigParameters { get; } =
    [
        /* Main Decoder page */
        /* I/O Format */
        new CfpParameter("vifm", "sdi", "/output/quad/sample", ParameterPage.Decode, "I/O Format",
            DorrivioParameterGroup.Global, new ParameterOption("2SI"), new ParameterOption("SQD")),
        /* "single","single+","dual","quad" */
        new CfpParameter("vlink", "sdi", "/output/quad/type", ParameterPage.Decode, "Link Type",
            DorrivioParameterGroup.Global, new ParameterOption("single", "Single-link"),
            new ParameterOption("single+", "Single-link (dup)"),
            new ParameterOption("dual", "Dual-link"),
            new ParameterOption("quad", "Quad-link")),
        /* "freeze","blue","noSync","noLock","noSignal"	Default “freeze” */
        new CfpParameter("vfreeze", "video", "/decoder/failure", ParameterPage.Decode, "Failure Behaviour",
            DorrivioParameterGroup.Global, new ParameterOption("freeze", "Freeze frame"),
            new ParameterOption("blue", "Blue screen")),
        new CfpParameter("vinitfmt", "video", "/decoder/init/format", ParameterPage.Decode, "Initial Format",
            DorrivioParameterGroup.Global,
            new ParameterOption("720x480i"),
            new ParameterOption("720x576i"),
            new ParameterOption("1280x720p"),
            new ParameterOption("1920x1080i"),
            new ParameterOption("1920x1080psf"),
            new ParameterOption("2048x1080psf"),
            new ParameterOption("1920x1080p"),
            new ParameterOption("2048x1080p"),
            new ParameterOption("3840x2160p"),
            new ParameterOption("4096x2160p")),

        new CfpParameter("vinitrate", "video", "/decoder/init/rate", ParameterPage.Decode, "Initial Rate",
            DorrivioParameterGroup.Global,
            new ParameterOption("23.976"),
            new ParameterOption("24"),
            new ParameterOption("25"),
            new ParameterOption("29.97"),
            new ParameterOption("30"),
            new ParameterOption("47.952"),
            new ParameterOption("48"),
            new ParameterOption("50"),
            new ParameterOption("59.94"),
            new ParameterOption("60")),

        new CfpParameter("vlatency", "video", "/decoder/latency", ParameterPage.None, "Latency", DorrivioParameterGroup.Global,
            new ParameterOption("auto", "Automatic"),
            new ParameterOption("normal", "Normal"),
            new ParameterOption("ultra", "Ultra-Low")),

        new CfpParameter("vglm", "genlock", "/mode", ParameterPage.Decode, "Genlock Mode",
            DorrivioParameterGroup.Global,
            new ParameterOption("external", "External"),
            new ParameterOption("internal", "Internal"),
            new ParameterOption("pcr", "PCR")),

        /* Stream service selection */
        new CfpParameter("dsel", ParameterPage.None, "Service Select",
            DorrivioParameterGroup.Global, new ParameterOption(0, "Manual PID"), new ParameterOption(1, "Automatic")),

        /* I can't see these in the interface */
        new CfpParameter("iipa", "network", "/device/1/ip/0/address", ParameterPage.None, "IP Address",
            ParameterType.String,
            DorrivioParameterGroup.Global),
        new CfpParameter("igwa", "network", "/device/1/ip/0/gateway", ParameterPage.None, "IP Default Gateway",
            ParameterType.String,
            DorrivioParameterGroup.Global),
        new CfpParameter("idhc", "network", "/device/1/dhcp", ParameterPage.None, "DHCP Enable", DorrivioParameterGroup.Global,
            new ParameterOption("yes", "Yes"),
            new ParameterOption("ipv6", "IPv6 only"),
            new ParameterOption("ipv4", "IPv4 only"),
            new ParameterOption("no", "No")),
        new CfpParameter("unam", "network", "/hostname", ParameterPage.None, "Unit Name", ParameterType.String,
            DorrivioParameterGroup.Global),
        new CfpParameter("ucid", ParameterPage.None, "Unit Branding", ParameterType.Integer, DorrivioParameterGroup.Global),

        new CfpParameter("vsdio", "sdi", "/output/quad/source", ParameterPage.None, "SDI Output Source", DorrivioParameterGroup.Global,
            new ParameterOption("decoder", "Decoder"),
            new ParameterOption("pattern", "Pattern / Bars"))
    ];

    #endregion
    #region Lifecycle

    public override void Initialise(ICfpApplication system) => RegisterAlarms(system);

    private void RegisterAlarms(ICfpApplication system)
    {
        // Its predicate always returns false, so this alarm never becomes active.
        system.RegisterAlarm(new Alarm("Decoder - Alarms aren't initialised", sys => false));
        system.RegisterAlarm(new Alarm("Decoder - CommsAlarmActive", sys => CommsAlarmActive));
        system.RegisterAlarm(new Alarm("Decoder - Transmitter is off", sys =>
        {
            var alarmActive = false;
            // svd is read as a string. A null value, or one shorter than four characters, counts
            // as no decode. For example, a null or empty value sets svd1 to 0 and raises the
            // alarm, while any longer text sets svd1 to 1 and clears it.
            var svdStatus = GetParameter("svd").StringValue;
            if (svdStatus == null || svdStatus.Length < 4)
            {
                // Evaluating this alarm therefore has a side effect: it keeps svd1 in step with
                // svd each time alarms are checked.
                GetParameter("svd1").SetValue("0");
                alarmActive = true;
            }
            else
            {
                GetParameter("svd1").SetValue("1");
            }

            return alarmActive;
        }));
        // Compares with the exact text licenced, case-sensitively. A null or any other state on
        // either feature raises the alarm.
        system.RegisterAlarm(new Alarm("The decoder m50 or uhd licence is incorrect",
            sys => (GetParameter("glmk0").StringValue != "licenced" || GetParameter("glmk1").StringValue != "licenced")));
    }

    #endregion
    #region Public Methods

    /// <summary>
    /// Sends a single RCMD write carrying a MashValue with module unit and command reset, and
    /// awaits the transport's reply typed as string.
    /// </summary>
    public async Task ResetUnit()
    {
        await _transport.SendCommandAsync<string>(CommandDirection.Write, "RCMD", new MashValue()
        {
            module = "unit",
            command = "reset"
        });
    }

	/// <summary>
	/// Does nothing; writes for this unit go through WriteGlobalParametersAsync.
	/// </summary>
	public override Task WriteConfigParametersAsync() => Task.CompletedTask;
	public override async Task WriteGlobalParametersAsync()
    {
        // Selects by IsMashParameter rather than by group. Changed parameters without
        // IsMashParameter are left out of the batch and keep their NeedsSaving flag.
        var parameters = ConfigParameters.Where(p => p is { NeedsSaving: true, IsMashParameter: true }).ToList();
        if (parameters.Count == 0)
        {
            return;
        }

        Log.Information("Decoder150WriteGlobal: {Count}", parameters.Count);
        await _mashHelper.WriteMashParameters(parameters);
        // Flags are cleared only after the helper's write completes. If it throws, the same
        // parameters are selected again on the next call.
        ClearWriteFlags(parameters);
    }

    /// <summary>
    /// Overrides the base read so that values are fetched through the helper.
    /// </summary>
    protected override async Task DoParameterReadAsync(IList<CfpParameter> parameters) => await _mashHelper.ReadMashParameters(parameters);
    #endregion
}
