using System.Net;
using System.Numerics;

namespace CfpLibrary.Hardware;

/// <summary>
/// Rewrites one interface's static block of a dhcpcd.conf, keeping the file's other lines.
/// </summary>
public class LinuxNetConfig
{
    private readonly string _path;
    private readonly string _device;

    public LinuxNetConfig(string path, string device)
    {
        _path = path;
        _device = device;
    }

    public void WriteNetworkConfig(IPAddress address, IPAddress mask, IPAddress gateway)
    {
        var lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
        var prefix = BitOperations.PopCount(BitConverter.ToUInt32(mask.GetAddressBytes()));
        var block = new[]
        {
            $"interface {_device}",
            $"static ip_address={address}/{prefix}",
            $"static routers={gateway}"
        };

        // The old block is the interface line and the static lines that follow it.
        var start = lines.FindIndex(l => l.Trim() == $"interface {_device}");
        if (start < 0)
        {
            lines.AddRange(block);
        }
        else
        {
            var end = start + 1;
            while (end < lines.Count && lines[end].TrimStart().StartsWith("static "))
            {
                end++;
            }
            lines.RemoveRange(start, end - start);
            lines.InsertRange(start, block);
        }

        File.WriteAllLines(_path, lines);
    }
}
