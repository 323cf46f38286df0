/*
 * Exposes an IDU's status and configuration parameters over a transport, and keeps the
 * camera-dependent settings in step with the chosen camera manufacturer and bidirectional setting.
 * Building the config list in the constructor also stores direct references to the connection
 * mode, model, bidirectional enable and transmitter frequency parameters, which the handlers use
 * later. A change to "tcam" or "tbdi" runs UpdateCameraSpecificParameters, which hides, disables
 * or refills the dependent parameters from a CameraCapabilities built for the manufacturer. A
 * config write sends each parameter that needs saving, then "tsav", and then clears the write
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CfpLibrary.Alarms;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using Serilog;

namespace CfpLibrary.SubSystems;

public class IduSubSystem : ConnectedSubSystem
{
    public override string OwnerTag => "Idu";

    /// <summary>
    /// Assigned inside BuildConfigParameters, so it is the same "txf0" object that sits in
    /// ConfigParameters, and callers can reach it without a tag lookup.
    /// </summary>
    public CfpParameter TransmitterFrequencyParameter { get; private set; }

    /// <summary>
    /// Built once per instance by the initializer. The tally entry is a plain CfpParameter with a
    /// fixed option list, so its raw values 0, 1, 10 and 11 display as labels rather than as
    /// strings.
    /// </summary>
    public override CfpParameter[] StatusParameters { get; } =
    [
        new CfpStatusParameter<string>("tacs;0", ParameterPage.CameraControl, "Channel State"),
        new CfpParameter("ttyr", ParameterPage.CameraControl, "Tally State", DorrivioParameterGroup.Global,
            new List<ParameterOption>
            {
                new(0, "None"),
                new(1, "Red"),
                new(10, "Green"),
                new(11, "Both"),
            }),
        new CfpStatusParameter<string>("tabc;0", ParameterPage.CameraControl, "Bidirectional State"),
        new CfpStatusParameter<string>("tabl;0", ParameterPage.CameraControl, "Bidirectional Panel State"),
        new CfpStatusParameter<string>("tabr;0", ParameterPage.CameraControl, "Bidirectional Camera State"),


        new CfpStatusParameter<string>("tser", ParameterPage.General, "Serial Number"),
        new CfpStatusParameter<string>("tswv", ParameterPage.General, "Software Version"),

        new CfpStatusParameter<string>("tlma", ParameterPage.General, "Licence Mask"),
    ];
    /// <summary>
    /// These three fields are set only by the inline assignments in BuildConfigParameters, and the
    /// handlers below use them directly without looking the parameters up by tag.
    /// </summary>
    private CfpParameter _bidiEnableParameter;
    private CfpParameter _cameraModelParameter;
    private CfpParameter _cameraConnectionModeParameter;

    /// <summary>
    /// ConfigParameters is get-only, so it must be set here; the same call also fills the captured
    /// fields, so they are non-null before any PostChangeAction can run.
    /// </summary>
    public IduSubSystem(ITransport transport, IPAddress ipAddress) : base(transport, ipAddress)
    {
        ConfigParameters = BuildConfigParameters();
    }

    public override void Initialise(ICfpApplication system)
    {
        // Alarm registration is the only set-up this subsystem needs from the application.
        RegisterAlarms(system);
    }

    private void RegisterAlarms(ICfpApplication system)
    {
        // The lambda ignores its argument and reads CommsAlarmActive each time it is evaluated, so
        // the alarm tracks the base class's comms state live.
        system.RegisterAlarm(
            new Alarm("Camera Control - internal comms failure", _ => CommsAlarmActive)
        );
    }


    /// <summary>
    /// Shared PostChangeAction for "tcam" and "tbdi"; the changed parameter is used only for the
    /// log line. The cast relies on the "tcam" option values matching the CameraManufacturer enum
    /// values.
    /// </summary>
    private void UpdateCameraSpecificParameters(CfpParameter parameter)
    {
        var manufacturer = (CameraManufacturer)GetParameter("tcam").IntValue;

        var capabilities = new CameraCapabilities(manufacturer);
        Log.Information("Updating camera-specific parameters for {Manufacturer}, parameter {Label} has changed",
            manufacturer, parameter.Label);

        BuildConnectionMethods(capabilities);

        EnableMSUOption(manufacturer);

        // Must run before BuildModelOptions: it may force bidirectional enable back to "0", and
        // BuildModelOptions reads that value to choose the model list.
        EnableBidirOption(capabilities);

        EnablePanasonicPortOptions(manufacturer);

        BuildModelOptions(capabilities);
    }

    /// <summary>
    /// The Panasonic port and ROP port are visible only for PanStudio; every other manufacturer
    /// hides both. The extra port numbers "tpp1" to "tpp3" are not touched here.
    /// </summary>
    private void EnablePanasonicPortOptions(CameraManufacturer manufacturer)
    {
        var hide = manufacturer is not CameraManufacturer.PanStudio;
        GetParameter("tpp0").Hidden = hide;
        GetParameter("tpr0").Hidden = hide;
    }

    /// <summary>
    /// The MSU IP address is shown only when the manufacturer is Sony.
    /// </summary>
    private void EnableMSUOption(CameraManufacturer manufacturer)
    {
        var hide = manufacturer is not CameraManufacturer.Sony;
        GetParameter("tims").Hidden = hide;
    }

    /// <summary>
    /// Uses Disabled rather than Hidden, so both bidirectional settings stay visible but cannot be
    /// edited on unsupported cameras.
    /// </summary>
    private void EnableBidirOption(CameraCapabilities capabilities)
    {
        //If the camera doesn't support it, disable it
        var enable = capabilities.SupportsBidi;
        GetParameter("tbdd").Disabled = !enable;

        // Setting the value to "0" as well as disabling it keeps a previous "on" from lingering
        // and making BuildModelOptions show "N/A" for a camera that cannot do bidirectional.
        _bidiEnableParameter.Disabled = !enable;

        if (!enable)
        {
            //make sure it's disabled when we disable it
            _bidiEnableParameter.SetValue("0");
        }
    }

    /// <summary>
    /// Each method keeps a fixed option value whatever else is present. For example, flags IP|MCS
    /// give options 1 "IP" and 2 "MCS", so a stored mode value means the same method across
    /// manufacturers.
    /// </summary>
    private void BuildConnectionMethods(CameraCapabilities capabilities)
    {
        var options = new List<ParameterOption>();
        ConnectionMethodFlags flags = capabilities.AvailableConnectionMethods;

        if (flags.HasFlag(ConnectionMethodFlags.Serial))
            options.Add(new ParameterOption(0, "Serial"));

        if (flags.HasFlag(ConnectionMethodFlags.IP))
            options.Add(new ParameterOption(1, "IP"));

        if (flags.HasFlag(ConnectionMethodFlags.MCS))
            options.Add(new ParameterOption(2, "MCS"));

        if (flags.HasFlag(ConnectionMethodFlags.MCS_CNA))
            options.Add(new ParameterOption(3, "MCS-CNA"));

        // HasFlag(None) is true for every value, because None is zero, so equality is used to
        // detect that no method is available; the placeholder then takes value 0.
        if (flags.Equals(ConnectionMethodFlags.None))
            options.Add(new ParameterOption(0, "N/A"));

        _cameraConnectionModeParameter.ReplaceOptionsList(options);
    }

    /// <summary>
    /// With bidirectional on, the list collapses to a single "N/A" at value 0. Otherwise the option
    /// values are list positions, so CameraModels ["A", "B"] gives 0 "A" and 1 "B", and reordering
    /// that list changes what stored values mean.
    /// </summary>
    private void BuildModelOptions(CameraCapabilities capabilities)
    {
        //if bidi is enabled, then hide the model name
        if (_bidiEnableParameter.IntValue != 0)
        {
            _cameraModelParameter.ReplaceOptionsList(
                new[]
                {
                    new ParameterOption(0, "N/A")
                });
            return;
        }

        //get the option names from the camera capabilities
        _cameraModelParameter.ReplaceOptionsList(
            capabilities.CameraModels
                .Select((name, idx) => new ParameterOption(idx, name)).ToArray()
        );
    }

    public override CfpParameter[] ConfigParameters { get; }

    /// <summary>
    /// MemberNotNull lets the compiler treat the captured fields and TransmitterFrequencyParameter
    /// as assigned once this call returns, which the constructor depends on.
    /// </summary>
    [MemberNotNull(nameof(_bidiEnableParameter), nameof(_cameraModelParameter),
        nameof(_cameraConnectionModeParameter),
        nameof(TransmitterFrequencyParameter))]
    private CfpParameter[] BuildConfigParameters()
    {
        // The connection mode and model lists start as EmptyOptions and are filled only when
        // UpdateCameraSpecificParameters runs. The manufacturer options are not in numeric order,
        // so option values, not positions, carry the meaning.
        return
        [
            new CfpParameter("tcn0", ParameterPage.CameraControl, "Camera Number", ParameterType.Integer, DorrivioParameterGroup.Global),

            new CfpParameter("tiam", ParameterPage.None, "Main IP Address", ParameterType.IPAddress, DorrivioParameterGroup.Global),
            new CfpParameter("tian", ParameterPage.None, "Main IP Mask", ParameterType.IPAddress, DorrivioParameterGroup.Global),
            new CfpParameter("tiag", ParameterPage.None, "Main IP Gateway", ParameterType.IPAddress, DorrivioParameterGroup.Global),
            new CfpParameter("tiav", ParameterPage.None, "Main VLAN Id", ParameterType.Integer, DorrivioParameterGroup.Global),

            new CfpParameter("tsl0", ParameterPage.CameraNetwork, "TSL Camera Number", ParameterType.Integer, DorrivioParameterGroup.Global),

            new CfpParameter("tud0", ParameterPage.None, "TSL UDP Text", ParameterType.String, DorrivioParameterGroup.Global),

            new CfpParameter("tia0", ParameterPage.CameraNetwork, "Channel IP Address", ParameterType.IPAddress, DorrivioParameterGroup.Global),
            new CfpParameter("tia1", ParameterPage.None, "Channel 2 IP Address", ParameterType.IPAddress, DorrivioParameterGroup.Global),
            new CfpParameter("tia2", ParameterPage.None, "Channel 3 IP Address", ParameterType.IPAddress, DorrivioParameterGroup.Global),
            new CfpParameter("tia3", ParameterPage.None, "Channel 4 IP Address", ParameterType.IPAddress, DorrivioParameterGroup.Global),

            new CfpParameter("ticn", ParameterPage.CameraNetwork, "Channel IP Mask", ParameterType.IPAddress, DorrivioParameterGroup.Global),
            new CfpParameter("ticg", ParameterPage.CameraNetwork, "Channel IP Gateway", ParameterType.IPAddress, DorrivioParameterGroup.Global),
            new CfpParameter("ticv", ParameterPage.None, "Channel VLAN Id", ParameterType.Integer, DorrivioParameterGroup.Global),
            new CfpParameter("tims", ParameterPage.CameraNetwork, "MSU IP Address", ParameterType.IPAddress, DorrivioParameterGroup.Global),

            new CfpParameter("ticm", ParameterPage.CameraNetwork, "Cascade Master Address", ParameterType.IPAddress, DorrivioParameterGroup.Global),
            new CfpParameter("tpp1", ParameterPage.None, "Panasonic IP Port Number 2", ParameterType.Integer, DorrivioParameterGroup.Global),
            new CfpParameter("tpp2", ParameterPage.None, "Panasonic IP Port Number 3", ParameterType.Integer, DorrivioParameterGroup.Global),
            new CfpParameter("tpp3", ParameterPage.None, "Panasonic IP Port Number 4", ParameterType.Integer, DorrivioParameterGroup.Global),

            new CfpParameter("tcam", ParameterPage.CameraControl, "Camera Manufacturer", DorrivioParameterGroup.Global,
                new[]
                {
                    new ParameterOption(0, "Sony"), new ParameterOption(6, "Panasonic Studio"), 
                    new ParameterOption(1, "Panasonic Camcorder"),
                    new ParameterOption(8, "Panasonic AJ2"), new ParameterOption(2, "Grass Valley"),
                    new ParameterOption(3, "Ikegami"),
                    new ParameterOption(4, "Hitachi"), new ParameterOption(5, "Videosys"),
                    new ParameterOption(7, "Tally Only")
                })
            {
                // Changing the manufacturer rebuilds every camera-specific option. "tbdi" has the
                // same handler, so toggling bidirectional also refreshes the model list.
                PostChangeAction = UpdateCameraSpecificParameters
            },

            _cameraConnectionModeParameter = new CfpParameter("tccm", ParameterPage.CameraControl, "Connection Mode",
                DorrivioParameterGroup.Global, EmptyOptions),

            new CfpParameter("tcol", ParameterPage.None, "Cola Link Version", DorrivioParameterGroup.Global,
                new[]
                {
                    new ParameterOption(0, "V1"),
                    new ParameterOption(1, "V2"),
                }),
            new CfpParameter("trs2", ParameterPage.None, "Cola Comms Standard", DorrivioParameterGroup.Global,
                new[]
                {
                    new ParameterOption(0, "RS485"),
                    new ParameterOption(1, "RS232"),
                    new ParameterOption(2, "FSK RS485"),
                    new ParameterOption(3, "FSK RS232"),
                    new ParameterOption(4, "FSK Raw"),
                    new ParameterOption(5, "FSK Raw 48V"),
                }),
            _bidiEnableParameter = new CfpParameter("tbdi", ParameterPage.CameraControl, "Bidirectional Enable",
                DorrivioParameterGroup.Global,
                OffOnOptions) //this will be disabled later if the selected camera doesn't support it
            {
                PostChangeAction = UpdateCameraSpecificParameters
            },

            new CfpParameter("tbdd", ParameterPage.CameraControl, "Bidirectional Panel Drop Time",
                ParameterType.Integer, DorrivioParameterGroup.Global),

            new CfpParameter("trtc", ParameterPage.None, "Number of Return Channels", ParameterType.Integer,
                DorrivioParameterGroup.Global),

            new CfpParameter("tpp0", ParameterPage.CameraNetwork, "Panasonic Port", ParameterType.Integer,
                DorrivioParameterGroup.Global),
            new CfpParameter("tpr0", ParameterPage.CameraNetwork, "Panasonic ROP Port", ParameterType.Integer,
                DorrivioParameterGroup.Global),

            _cameraModelParameter = new CfpParameter("tmdl", ParameterPage.CameraControl, "Camera Model",
                DorrivioParameterGroup.Global,
                EmptyOptions),

            new CfpParameter("tcn1", ParameterPage.None, "Camera Number 2", ParameterType.Integer, DorrivioParameterGroup.Global),
            new CfpParameter("tcn2", ParameterPage.None, "Camera Number 3", ParameterType.Integer, DorrivioParameterGroup.Global),
            new CfpParameter("tcn3", ParameterPage.None, "Camera Number 4", ParameterType.Integer, DorrivioParameterGroup.Global),

            new CfpParameter("txe0", ParameterPage.Transmitter, "Set RF Output", DorrivioParameterGroup.Global, OffOnOptions)
            {
                WriteOnly = true
            },
            new CfpParameter("txp0", ParameterPage.Transmitter, "Set Output Power", DorrivioParameterGroup.Global,
                new[]
                {
                    new ParameterOption(0, "10mW"),
                    new ParameterOption(1, "50mW"),
                    new ParameterOption(2, "100mW"),
                })
            {
                WriteOnly = true
            },
            TransmitterFrequencyParameter = new CfpParameter("txf0", ParameterPage.Transmitter, "Set Frequency",
                ParameterType.Float, DorrivioParameterGroup.Global)
            {
                WriteOnly = true
            },
            new CfpParameter("txri", ParameterPage.Transmitter, "Request Information", ParameterType.PushButton, DorrivioParameterGroup.Global)
            {
                WriteOnly = true, InitialValue = "0"
            },
            new CfpParameter("txgi;0", ParameterPage.Transmitter, "Information", ParameterType.String, DorrivioParameterGroup.Global)
            {
                ReadOnly = true, RenderAsHtml = true
            }
        ];
    }

    /// <summary>
    /// The ToList snapshot fixes the set of parameters to send and later clear. When nothing needs
    /// saving it returns early, so no "tsav" is sent.
    /// </summary>
    public override async Task WriteConfigParametersAsync()
    {
        var parameters = ConfigParameters.Where(p => p.NeedsSaving).ToList();
        if (parameters.Count == 0)
            return;

        foreach (var p in parameters)
        {
            Log.Information("IduWrite: {Tag} : {Value}", p.Tag, p.TransmitValue);
            // Commands go out one at a time in ConfigParameters order. If any send throws, the
            // method stops there and the remaining writes, "tsav" and the flag clearing are all
            // skipped.
            await _transport.SendCommandAsync(CommandDirection.Write, p.Tag, p.TransmitValue);
        }

        //save the changes
        await _transport.SendCommandAsync(CommandDirection.Write, "tsav", "1");

        // Flags are cleared only after "tsav" was sent, so a failed write leaves every collected
        // parameter marked for the next attempt.
        ClearWriteFlags(parameters);
    }

    /// <summary>
    /// This subsystem has no global parameters to push, so it returns an already-completed task.
    /// </summary>
    public override Task WriteGlobalParametersAsync()
    {
        return Task.CompletedTask;
    }
}
