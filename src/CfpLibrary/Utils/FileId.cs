/*
 * Names the factory file and two memory files; Name gives the text shown to users.
 */
namespace CfpLibrary.Utils
{
    public enum FileId
    {
        Factory = 0,
        Memory1 = 1,
        Memory2 = 2
    }

    /// <summary>
    /// Name throws ArgumentOutOfRangeException for any value outside the three members, such as a
    /// cast integer.
    /// </summary>
    public static class FileIdExtensions
    {
        /// <summary>
        /// The name shown to the user.
        /// </summary>
        public static string Name(this FileId fileId) => fileId switch
        {
            FileId.Factory => "Factory",
            FileId.Memory1 => "Memory 1",
            FileId.Memory2 => "Memory 2",
            _ => throw new ArgumentOutOfRangeException(nameof(fileId), fileId, null)
        };
    }
}
