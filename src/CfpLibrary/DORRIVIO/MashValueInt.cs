/*
 * Holder for a module, a path, a command and a nullable integer value, which stays null until set.
 */
using System.Text.Json.Serialization;

namespace CfpLibrary.DORRIVIO
{
    public class MashValueInt
    {
        public string module { get; set; }
        public string path { get; set; }
        public int? value { get; set; }
        public string command { get; set; }

        public MashValueInt()
        {
        }
    }

}
