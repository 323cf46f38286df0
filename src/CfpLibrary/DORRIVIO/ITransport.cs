using System;
using System.Threading.Tasks;
using CfpLibrary.Parameters;

namespace CfpLibrary.DORRIVIO
{
    /// <summary>MASH commands can be write, or read directions.</summary>
    public enum CommandDirection
    {
        Read = 0,

        Write = 1
    }

    /// <summary>Kinds of transport, used as service keys.</summary>
    public enum TransportType
    {
        Mash = 0
    }

    /// <summary>
    /// Command channel to one subsystem.
    /// </summary>
    public interface ITransport : IDisposable
    {
        /// <summary>Sends a MASH command to a subsystem, and returns the parameter text received in response.
        /// Use a CommandDirection of "Read" when requesting the subsystem to read a particular parameter, and "Write" for subsystem write.</summary>
        Task<string> SendCommandAsync(CommandDirection direction, string command);

        /// <summary>Used when the command does not get returned by the receiving subsystem as it was sent.
        /// You may specify direction "write" and command "<<SYSTEM>> tty freeze" for example, and the subsystem
        /// debug terminal will respond "Serial port output frozen".  To manage this, the command issued and the
        /// command expected in response must be explicitly provided - this is managed by passing the actual command
        /// as the "parameter", i.e. pass "CONT" and  as parameter.</summary>
        Task<string> SendCommandAsync(CommandDirection direction, string command, string parameter);
        
        /// <summary>
        /// Typed request carrying a MashValue; T must be a reference type.
        /// </summary>
        Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue) where T : class;

        /// <summary>
        /// As above, with the parameter type given explicitly for parsing the reply.
        /// </summary>
        Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue, ParameterType type) where T : class;

        /// <summary>
        /// Lets callers stop issuing commands once the link is reported as failed.
        /// </summary>
        bool CommsHasFailed { get; }
        
        string Name { get; }
        
        /// <summary>
        /// Turns tracing of the traffic on or off at run time.
        /// </summary>
        bool EnableTrace { get; set; }
    }
}
