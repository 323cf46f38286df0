namespace CfpLibrary.Utils
{
    /// <summary>
    /// Settings store to load from or save to.
    /// </summary>
    public enum FileId
    {
        Factory = 0,
        Memory1 = 1,
        Memory2 = 2
    }
}
