/*
 * Base for subsystems reached through an ITransport, which it owns and disposes. Name and presence
 * come from the transport. Status reads send one read command per parameter and load each response
 * into that parameter.
 */
using System.Net;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Parameters;

namespace CfpLibrary.SubSystems;

public abstract class ConnectedSubSystem : SubSystemBase
{
    protected readonly ITransport _transport;

    public bool AlarmIfMissing { get; set; } = true;
    
    public ConnectedSubSystem(ITransport transport, IPAddress ipAddress)
    {
        _transport = transport;
        IpAddress = ipAddress;
    }

    public override void Dispose()
    {
        _transport.Dispose();
    }

    /// <summary>
    /// An alarm is raised only when comms have failed and AlarmIfMissing, which is true by default,
    /// is still set.
    /// </summary>
    protected bool CommsAlarmActive => _transport.CommsHasFailed && AlarmIfMissing;

    public override string Name => _transport.Name;

    public override bool IsPresent => !_transport.CommsHasFailed;

    public IPAddress IpAddress { get; }

    public bool TraceOn
    {
        get => _transport.EnableTrace;
        set => _transport.EnableTrace = value;
    }

    protected virtual async Task DoParameterReadAsync(IList<CfpParameter> parameters)
    {
        foreach (CfpParameter parameter in parameters)
        {
            // Some parameters require more commands to read them than
            // they actually have values.  In this case the subparam
            // is the fuller command letters, and parameter is way
            // to load the response value(s).
            string command;
            string subparam;
            // Example: tag "abc;xyz" sends command "abc" with subparam "xyz". Any parts after a
            // second semicolon are ignored.
            if (parameter.Tag.Contains(';'))
            {
                var split = parameter.Tag.Split(';');
                command = split[0];
                subparam = split[1];
            }
            else
            {
                command = parameter.Tag;
                subparam = "";
            }

            // Commands are awaited one at a time in list order. An exception from the transport
            // ends the loop for the remaining parameters.
            string response = await _transport.SendCommandAsync(CommandDirection.Read, command, subparam);
            parameter.LoadValue(response);

            if (parameter.PostReadAction != null)
            {
                await parameter.PostReadAction.triggerAction(parameter);
            }
        }
    }

    public override async Task UpdateStatusParametersAsync()
    {
        await DoParameterReadAsync(StatusParameters);
        // Config parameters with unsaved edits are skipped so a read does not overwrite them.
        // Write-only parameters are never read.
        await DoParameterReadAsync(
            ConfigParameters
                .Where(p => !p.NeedsSaving && !p.WriteOnly)
                .ToList());
    }
}
