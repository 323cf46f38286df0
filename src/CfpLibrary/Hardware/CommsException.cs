/*
 * Declares an exception type whose only addition to Exception is a message-taking constructor.
 */
namespace CfpLibrary.Hardware;

public class CommsException : Exception
{
    public CommsException(string message) : base(message)
    {
    }
}
