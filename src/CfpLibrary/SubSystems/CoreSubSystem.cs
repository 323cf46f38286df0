/*
 * Presents the host's own IPv4 address, netmask and gateway as three global config parameters,
 * with no status parameters. Reads query the network interface properties from the hardware
 * manager, caching them for up to ten seconds. On Linux, a global write sets the address and mask
 * with ifconfig, deletes and re-adds the default route with ip, then writes a dhcpcd.conf file.
 * Other platforms run no commands and write that file to the temp directory. On Linux, each save
 * flag is cleared only when the deciding command returns 0, so a failed setting stays pending.
 */
using System.Net;
using System.Net.NetworkInformation;
using CfpLibrary.Hardware;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using CfpLibrary.Utils;
using Serilog;

namespace CfpLibrary.SubSystems;

public class CoreSubSystem : SubSystemBase
{
    private readonly IHardwareManager _hardware;
    private IPInterfaceProperties? _localAddressInfo;
    private DateTime _lastAddressInfoFetch;

    public CoreSubSystem(IHardwareManager hardware)
    {
        _hardware = hardware;
    }

    /// <summary>
    /// These tags must match the cases in GetValue. GetValue also answers "coreipmode", although no
    /// parameter here uses it.
    /// </summary>
    public override CfpParameter[] ConfigParameters { get; } =
    {
        new ("coreaddr", ParameterPage.Network, "Epsilon IP Address", 
            ParameterType.IPAddress, DorrivioParameterGroup.Global),
        new ("coremask", ParameterPage.Network, "Epsilon IP Netmask", 
            ParameterType.IPAddress, DorrivioParameterGroup.Global),
        new ("coregate", ParameterPage.Network, "Epsilon IP Gateway", 
            ParameterType.IPAddress, DorrivioParameterGroup.Global),
    };

    public override CfpParameter[] StatusParameters { get; } = Array.Empty<CfpParameter>();

    public override string OwnerTag => "Core";

    public override string Name => "Core";

    public override bool IsPresent => true;

    public override void Dispose()
    {
    }

    public override void Initialise(ICfpApplication system)
    {
    }

    /// <summary>
    /// The three parameters belong to the Global group and are applied through
    /// WriteGlobalParametersAsync instead.
    /// </summary>
    public override Task WriteConfigParametersAsync()
    {
        return Task.CompletedTask;
    }

    public override Task WriteGlobalParametersAsync()
    {
        // One changed parameter is enough to reapply all three.
        if (GetParameter("coreaddr").NeedsSaving ||
            GetParameter("coremask").NeedsSaving ||
            GetParameter("coregate").NeedsSaving)
        {
            return SetSystemNetworkSettings();
        }
        return Task.CompletedTask;
    }

    private async Task SetSystemNetworkSettings()
    {
        string device = "eth0";

        // Address and mask go first, then the gateway, then the config file. The file is written
        // from the parameter values whatever the commands returned.
        await SetNetAddress(device);
        await SetDefaultGateway(device);
        SetNetworkConfigFile(device);
        
        // Drops the cached interface data, so the next read shows the settings just applied.
        _localAddressInfo = null;
    }

    private async Task SetNetAddress(string device)
    {
        int ret = 0;
        // Off Linux, ret stays 0, so the save flags are cleared without anything being applied.
        if (HardwareManager.IsLinux)
        {
            string addr = GetParameter("coreaddr").StringValue;
            string mask = GetParameter("coremask").StringValue;
            // Only text that parses as an address reaches the command line, because the parsed
            // value is formatted back into it. A parse failure sets ret to -1 so the flags stay
            // set.
            if (IPAddress.TryParse(addr, out var parsedAddr) && IPAddress.TryParse(mask, out var parsedMask))
            {
                ret = await ProcessRunner.RunAsync("sudo",
                    $"ifconfig {device} {parsedAddr} netmask {parsedMask}",
                    "/usr/bin",
                    new Progress<ProcessProgress>(LogProgress),
                    CancellationToken.None);

                Log.Information("ifconfig result: {Result}", ret);
            }
            else
            {
                Log.Warning("Invalid IP address or netmask, not applied");
                ret = -1;
            }
        }

        if (ret == 0)
        {
            GetParameter("coreaddr").ClearSaveFlag();
            GetParameter("coremask").ClearSaveFlag();
        }
    }

    private async Task SetDefaultGateway(string device)
    {
        int ret = 0;
        if (HardwareManager.IsLinux)
        {
            // First remove the existing default route.
            ret = await ProcessRunner.RunAsync("sudo",
                "ip route del default dev " + device
                ,
                "/usr/bin",
                new Progress<ProcessProgress>(LogProgress),
                CancellationToken.None);

            Log.Information("ip del result: {Result}", ret);
            // Now add the new default route.
            string gw = GetParameter("coregate").StringValue;
            // The delete's exit code is overwritten by the add's result or by -1, so a failed
            // delete does not on its own keep the flag set.
            if (IPAddress.TryParse(gw, out var parsedGw))
            {
                ret = await ProcessRunner.RunAsync("sudo",
                    "ip route add default via " + parsedGw + " dev " + device
                    ,
                    "/usr/bin",
                    new Progress<ProcessProgress>(LogProgress),
                    CancellationToken.None);

                Log.Information("ip add result: {Result}", ret);
            }
            else
            {
                Log.Warning("Invalid gateway address, not applied");
                ret = -1;
            }
        }

        if (ret == 0)
        {
            GetParameter("coregate").ClearSaveFlag();
        }
    }

    private void SetNetworkConfigFile(string device)
    {
        // A parameter that does not hold a valid address gives IPAddress.Any.
        IPAddress addr = GetParameter("coreaddr").IpAddressValue;
        IPAddress mask = GetParameter("coremask").IpAddressValue;
        IPAddress gw = GetParameter("coregate").IpAddressValue;

        var path = HardwareManager.IsLinux
            ? "/etc/dhcpcd.conf"
            : Path.Combine(Path.GetTempPath(), "dhcpcd.conf");
        var cfg = new LinuxNetConfig(path, device);
        cfg.WriteNetworkConfig(addr, mask, gw);
    }

    private void LogProgress(ProcessProgress progress)
    {
        // Process output events deliver null text when a stream closes, and those are dropped
        // along with empty lines. Error-stream lines are logged as errors and standard output as
        // information.
        if (string.IsNullOrEmpty(progress.Text))
            return;

        if (progress.Error)
        {
            Log.Error("{Error}", progress.Text);
        }
        else
        {
            Log.Information("{Error}", progress.Text);
        }
    }

    public override async Task UpdateStatusParametersAsync()
    {
        await ReadParameterValuesAsync(ConfigParameters);
        await ReadParameterValuesAsync(StatusParameters);
    }

    /// <summary>
    /// If any parameter in the list has unsaved edits, none of them is loaded, so pending values
    /// are not overwritten. The work is synchronous and an already completed task is returned. An
    /// empty list loads nothing.
    /// </summary>
    public Task ReadParameterValuesAsync(IList<CfpParameter> parameters)
    {
        bool allLoaded = true;
        foreach (var p in parameters.Where(p => p.NeedsSaving))
        {
            allLoaded = false;
        }

        if (allLoaded)
        {
            // Get data on this device from the network parameters.
            foreach (CfpParameter param in parameters)
            {
                Log.Information("SystemTransfer: Reading {Tag}", param.Tag);
                // A tag GetValue does not recognise throws ArgumentException here.
                param.LoadValue(GetValue(param.Tag));
            }
        }

        return Task.CompletedTask;
    }

    private IPInterfaceProperties? LocalIpAddressInformation()
    {
        // Refetches when the cache is over ten seconds old or has been cleared. The first call
        // always fetches because the field starts null.
        if ((DateTime.UtcNow - _lastAddressInfoFetch).TotalSeconds > 10 || _localAddressInfo == null)
        {
            _localAddressInfo = _hardware.GetNetworkInterfaceProperties();
            _lastAddressInfoFetch = DateTime.UtcNow;
        }
        return _localAddressInfo;
    }
    
    private string GetValue(string tag)
    {
        var properties = LocalIpAddressInformation();
        // Takes only the first IPv4 unicast address. With none, or with no properties, the address
        // and mask read as empty strings.
        var address = properties?.UnicastAddresses
            .FirstOrDefault(ad => ad.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            
        switch (tag)
        {
            case "coreipmode":
                // Gives "0" when DHCP is enabled and "1" otherwise, including when no interface
                // properties were found.
                if (properties is { } && properties.GetIPv4Properties().IsDhcpEnabled)
                {
                    return "0";
                }
                return "1";
            case "coreaddr":
                return address?.Address.ToString() ?? "";
            case "coremask":
                return address?.IPv4Mask.ToString() ?? "";
            case "coregate":
                return properties?.GatewayAddresses.FirstOrDefault()?.Address.ToString() ?? "";
            default:
                throw new ArgumentException("Unknown tag '" + tag + "'", nameof(tag));
        }
    }

    private string GetPortStatus(PhyPortId portId)
    {
        // Example: a port that is up at speed 1000 gives "Up: 1000Mbps".
        var eps = _hardware.GetEthernetPortState(portId);
        if (eps.Up)
        {
            return $"Up: {eps.Speed}Mbps";
        }
        return "Down";
    }
}
