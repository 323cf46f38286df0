/*
 * Describes the B110 decoder as a connected device on the keyed Mash transport. It declares fixed
 * status and config parameter tables, registers two alarms on initialisation, and writes changed
 * settings back to the unit. Parameter values are small integer codes, and ParameterOption lists
 * map them to labels. One format table is shared by the live format and the default format.
 * Writing sends one parameter at a time through the transport, then a single grst write, and only
 * then clears the saving flags.
 */
using CfpLibrary.Alarms;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Net;

namespace CfpLibrary.SubSystems;

public class DorrivioDecoder110([FromKeyedServices(TransportType.Mash)] ITransport transport, IPAddress ipAddress) : DorrivioDecoder(transport, ipAddress)
{
    public override string OwnerTag => "B110";
    public override bool SupportsBars => false;

    #region Parameters

    /// <summary>
    /// Shared by svf1 and vfmt, so the reported format and the chosen default use the same
    /// code-to-label mapping. For example, code 7 shows as 1080i50 in both.
    /// </summary>
    private static readonly ParameterOption[] _decoderFormats =
    [
        new(0, "480i59"), new(1, "576i50"), new(2, "480p59"), new(3, "576p50"), new(4, "720p50"),
        new(5, "720p59"), new(6, "720p60"), new(7, "1080i50"), new(8, "1080i59"),
        new(9, "1080i60"), new(10, "1080p23"), new(11, "1080p24"), new(12, "1080p25"),
        new(13, "1080p29"), new(14, "1080p30"), new(15, "1080psf23"), new(16, "1080psf24"),
        new(17, "1080psf25"), new(18, "1080psf29"), new(19, "1080psf30"), new(20, "1080p50"),
        new(21, "1080p59"), new(22, "1080p60"), new(23, "2160p23"), new(24, "2160p24"),
        new(25, "2160p25"), new(26, "2160p29"), new(27, "2160p30"), new(28, "2160p50"),
        new(29, "2160p59"), new(30, "2160p60")
    ];

    /// <summary>
    /// Read-only values reported by the unit. For vgst, only codes 0, 1, 2 and 6 carry labels.
    /// </summary>
    public override CfpParameter[] StatusParameters { get; } =
    [
        new CfpParameter("svf1", ParameterPage.General, "Video Format", DorrivioParameterGroup.Status,
            _decoderFormats),

        new CfpParameter("svd1", ParameterPage.Decode, "Video Decode Status", DorrivioParameterGroup.Status,
            new ParameterOption(0, "Decode Fail"),
            new ParameterOption(1, "Decode OK")),

        new CfpParameter("vgst", ParameterPage.General, "Genlock State", DorrivioParameterGroup.Status,
            new ParameterOption(0, "Not locked"),
            new ParameterOption(1, "Clock Aligning"),
            new ParameterOption(2, "Pixel Aligning"),
            new ParameterOption(6, "Locked")),

        new CfpParameter("gesn", ParameterPage.General, "Serial Number",
            ParameterType.String, DorrivioParameterGroup.Status),

        new CfpParameter("sswv", ParameterPage.General, "Software Version",
            ParameterType.String, DorrivioParameterGroup.Status),

        new CfpParameter("glmk", ParameterPage.General, "Licence Mask",
            ParameterType.Hex, DorrivioParameterGroup.Status)
    ];

    /// <summary>
    /// Every entry here is in the Global group. WriteGlobalParametersAsync therefore handles all of
    /// them, and WriteConfigParametersAsync finds none to write.
    /// </summary>
    public override CfpParameter[] ConfigParameters { get; } =
    [
        /* Main Decoder page */
        new CfpParameter("vifm", ParameterPage.Decode, "I/O Format", DorrivioParameterGroup.Global,
            new ParameterOption(0, "2SI"), new ParameterOption(1, "SQD")),
        new CfpParameter("vglm", ParameterPage.Decode, "Genlock Mode", DorrivioParameterGroup.Global,
            new ParameterOption(0, "Off (PCR)"), new ParameterOption(1, "On"), new ParameterOption(2, "Internal")),
        new CfpParameter("vglo", ParameterPage.Decode, "Genlock Line Offset",
            ParameterType.Integer, DorrivioParameterGroup.Global),
        new CfpParameter("vgpo", ParameterPage.Decode, "Genlock Pixel Offset",
            ParameterType.Integer, DorrivioParameterGroup.Global),
        new CfpParameter("vdfa", ParameterPage.Decode, "Video Fail Mode",
            DorrivioParameterGroup.Global, new ParameterOption(0, "Freeze Frame"), new ParameterOption(1, "Blue Screen")),

        /* Stream service selection */
        new CfpParameter("dsel", ParameterPage.None, "Service Select",
            DorrivioParameterGroup.Global, new ParameterOption(0, "Manual PID"), new ParameterOption(1, "Automatic")),
        new CfpParameter("vprn", ParameterPage.Decode, "Stream Program Number",
            ParameterType.String, DorrivioParameterGroup.Global),

        /* Common I/O Page */
        new CfpParameter("vchr", ParameterPage.Decode, "Chroma Format",
            DorrivioParameterGroup.Global, new ParameterOption(0, "4:2:0"), new ParameterOption(1, "4:2:2")),

        new CfpParameter("iipa", ParameterPage.None, "IP Address",
            ParameterType.String, DorrivioParameterGroup.Global),

        new CfpParameter("imsk", ParameterPage.None, "IP Netmask",
            ParameterType.String, DorrivioParameterGroup.Global),

        new CfpParameter("igwa", ParameterPage.None, "IP Default Gateway",
            ParameterType.String, DorrivioParameterGroup.Global),

        new CfpParameter("idhc", ParameterPage.None, "DHCP Enable",
            DorrivioParameterGroup.Global, OffOnOptions),

        new CfpParameter("vfmt", ParameterPage.Decode, "Default Format",
            DorrivioParameterGroup.Global, _decoderFormats),

        new CfpParameter("unam", ParameterPage.None, "Unit Name",
            ParameterType.String, DorrivioParameterGroup.Global),

        new CfpParameter("ucid", ParameterPage.None, "Unit Branding",
            ParameterType.Integer, DorrivioParameterGroup.Global)
    ];

    #endregion
    #region Lifecycle

    public override void Initialise(ICfpApplication system) => RegisterAlarms(system);

    #endregion

    #region Parameter Writing

    public override Task WriteConfigParametersAsync()
    {
        // Guards against a Config-group parameter being marked for saving, because this unit sends
        // nothing for that group. With the current table the condition is false and the method
        // completes at once.
        if (ConfigParameters.Any(p => p is { NeedsSaving: true, Group: DorrivioParameterGroup.Config }))
        {
            throw new InvalidOperationException("No config parameters on Decoder");
        }

        return Task.CompletedTask;
    }

    public override async Task WriteGlobalParametersAsync()
    {
        // Filtering on NeedsSaving means only changed values are sent. The list is materialised so
        // that the same set is both sent and later cleared.
        var parameters = ConfigParameters.Where(p => p is { NeedsSaving: true, Group: DorrivioParameterGroup.Global }).ToList();
        Log.Information("Decoder110WriteGlobal: {Count}", parameters.Count);
        // Returning early also skips the grst write when nothing has changed.
        if (parameters.Count == 0)
        {
            return;
        }

        foreach (var parameter in parameters)
        {
            Log.Information("WriteGlobal: {Tag} : {Value}", parameter.Tag, parameter.TransmitValue);
            // Each write is awaited, so one command completes before the next is sent.
            await _transport.SendCommandAsync(CommandDirection.Write, parameter.Tag, parameter.TransmitValue);
        }

        // Sent once after the whole batch rather than once per parameter.
        await _transport.SendCommandAsync(CommandDirection.Write, "grst", "1");
        // Flags are cleared only after every send has returned. If a send throws, the parameters
        // keep NeedsSaving and are sent again on the next call.
        ClearWriteFlags(parameters);
    }

    #endregion

    #region Private Methods

    private void RegisterAlarms(ICfpApplication system)
    {
        // Evaluates the current CommsAlarmActive state each time the alarm is checked.
        system.RegisterAlarm(new Alarm("Decoder - internal comms failure", sys => CommsAlarmActive));
        system.RegisterAlarm(new Alarm("The decoder licence is incorrect", sys =>
        {
            var licValue = GetParameter("glmk").IntValue;
            const int mask = (1 << 3) | (1 << 1); // bits 3 and 1
            // The mask is 10 (binary 1010), and the alarm is active only when both bits are set. A
            // value of 10 or 11 gives 10, so the alarm is active; a value of 8 gives 8, so it is
            // not.
            return (licValue & mask) == mask;
        }));
    }

    #endregion
}
