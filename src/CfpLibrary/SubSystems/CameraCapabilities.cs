/*
 * Answers capability questions for one camera manufacturer, which is fixed at construction: which
 * connection methods it offers, whether it supports Bidi, and which model names to list. Each
 * instance property is a switch over that manufacturer. A static listing pairs every enum value
 * with a display name taken from its Description attribute, falling back to the member name.
 */
using System.ComponentModel;
using System.Reflection;

namespace CfpLibrary.SubSystems;

internal class CameraCapabilities
{
    private readonly CameraManufacturer _manufacturer;

    public CameraCapabilities(CameraManufacturer manufacturer)
    {
        _manufacturer = manufacturer;
    }

    static string ManufacturerName(CameraManufacturer mfg)
    {
        string name = mfg.ToString();
        var enumType = typeof(CameraManufacturer);
        // Only defined members work here. A value with no named member, such as a cast integer,
        // gives a name GetMember cannot find, so Single throws.
        var memberInfo = enumType.GetMember(name).Single();
        var attribute = memberInfo.GetCustomAttribute(typeof(DescriptionAttribute), false) as DescriptionAttribute;
        return attribute?.Description ?? name;
    }

    /// <summary>
    /// Evaluated lazily, so each enumeration re-reads the enum values and attributes. Entries come
    /// in the order Enum.GetValues returns them.
    /// </summary>
    public static IEnumerable<(CameraManufacturer, string)> AllManufacturers =>
        Enum
            .GetValues(typeof(CameraManufacturer))
            .OfType<CameraManufacturer>()
            .Select(mfg => (mfg, ManufacturerName(mfg)));


    /// <summary>
    /// Flag sets are combined with OR, and Videosys and TallyOnly map to None. A manufacturer with
    /// no case here throws when this property is read.
    /// </summary>
    public ConnectionMethodFlags AvailableConnectionMethods
        => _manufacturer switch
        {
            CameraManufacturer.Sony
                => ConnectionMethodFlags.Serial | ConnectionMethodFlags.IP | ConnectionMethodFlags.MCS |
                   ConnectionMethodFlags.MCS_CNA,
            CameraManufacturer.Panasonic
                => ConnectionMethodFlags.Serial,
            CameraManufacturer.GV
                => ConnectionMethodFlags.Serial | ConnectionMethodFlags.IP,
            CameraManufacturer.Ikegami
                => ConnectionMethodFlags.Serial,
            CameraManufacturer.Hitachi
                => ConnectionMethodFlags.Serial | ConnectionMethodFlags.IP,
            CameraManufacturer.Videosys
                => ConnectionMethodFlags.None,
            CameraManufacturer.PanStudio
                => ConnectionMethodFlags.Serial | ConnectionMethodFlags.IP,
            CameraManufacturer.TallyOnly
                => ConnectionMethodFlags.None,
            CameraManufacturer.PanP2IP
                => ConnectionMethodFlags.Serial | ConnectionMethodFlags.IP,
            _ => throw new ArgumentOutOfRangeException(nameof(_manufacturer), _manufacturer, null)
        };

    public bool SupportsBidi => _manufacturer switch
    {
        CameraManufacturer.Sony => true,
        CameraManufacturer.Panasonic => false,
        CameraManufacturer.GV => true,
        CameraManufacturer.Ikegami => false,
        CameraManufacturer.Hitachi => true,
        CameraManufacturer.Videosys => false,
        CameraManufacturer.PanStudio => true,
        CameraManufacturer.TallyOnly => false,
        CameraManufacturer.PanP2IP => true,
        _ => throw new ArgumentOutOfRangeException()
    };

    /// <summary>
    /// Only GV and Hitachi have model lists. Every other manufacturer gets a one-element array
    /// holding "N/A", so callers never see an empty array. A new array is built on each read.
    /// </summary>
    public string[] CameraModels => _manufacturer switch
    {
        CameraManufacturer.GV => new [] { "LDK", "LDX" },
        CameraManufacturer.Hitachi => new []
        {
            "DK-H100",
            "DK-H200",
            "DK-Z50",
            "SK-HD1000",
            "SK-HD1000-S2",
            "SK-HD1200",
            "SK-HD1200-S2",
            "SK-HD1500-S2",
            "Z-HD5000",
            "Z-HD6000",
            "SK-HD1300",
            "SK-HD1300-S2",
            "SK-UHD4000",
            "Z-HD5500",
            "SK-HD2000", "SK-HD2200"
        },
        _ => new [] { "N/A" }
    };
}
