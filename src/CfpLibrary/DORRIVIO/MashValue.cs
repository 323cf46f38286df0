namespace CfpLibrary.DORRIVIO
{
    /// <summary>
    /// Payload addressing one setting of a module by path, or a command to the module; the value
    /// travels as text. Field names are lower case so they serialise as written.
    /// </summary>
    public class MashValue
    {
        public string? module { get; set; }
        public string? path { get; set; }
        public string? value { get; set; }
        public string? command { get; set; }
    }
}
