/*
 * Internal list of camera makes and modes, numbered 0 to 8 in sequence.
 */
namespace CfpLibrary.SubSystems
{
    internal enum CameraManufacturer
    {
        Sony = 0,
        Panasonic = 1,
        GV = 2,
        Ikegami = 3,
        Hitachi = 4,
        Videosys =5,
        PanStudio = 6,
        TallyOnly = 7,
        PanP2IP = 8,
    }
}
