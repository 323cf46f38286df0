/*
 * Carries text commands over a serial port. Every public send builds a line and goes through
 * TransactAsync, which lets one command at a time onto the port and runs the blocking exchange on
 * a pool thread. It also counts timeouts in a row: three set CommsHasFailed, and any answered
 * command clears it. Transact writes the line, then reads byte by byte until a reply beginning
 * with the command arrives or a second passes.
 */
using System.Text;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Parameters;
using RJCP.IO.Ports;
using Serilog;

namespace CfpLibrary.Hosting;

/// <summary>
/// Text commands over a serial port, one CR-terminated line each. A write sends "command
/// parameter", a read sends command + parameter + "?", and the unit answers with a line that
/// starts with the command; the text after the command is the answer.
/// </summary>
public class DorrivioSerialTransport : ITransport
{
    private const int ResponseTimeoutMilliseconds = 1000;
    private const int FailuresBeforeCommsFailed = 3;

    private readonly SerialPortStream _port;
    private readonly SemaphoreSlim _commandLock = new(1, 1);
    private int _failuresInRow;

    public DorrivioSerialTransport(string name, SerialPortStream port)
    {
        Name = name;
        _port = port;
    }

    public string Name { get; }

    public bool CommsHasFailed => _failuresInRow >= FailuresBeforeCommsFailed;

    public bool EnableTrace { get; set; }

    public Task<string> SendCommandAsync(CommandDirection direction, string command) =>
        SendCommandAsync(direction, command, "");

    public Task<string> SendCommandAsync(CommandDirection direction, string command, string parameter)
    {
        // With command "FREQ" and parameter "1", a read sends "FREQ1?" and a write sends "FREQ 1";
        // a write with an empty parameter sends "FREQ" alone.
        var line = direction == CommandDirection.Read
            ? command + parameter + "?"
            : string.IsNullOrEmpty(parameter) ? command : command + " " + parameter;
        return TransactAsync(command, line);
    }

    public virtual Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue) where T : class =>
        throw new NotSupportedException();

    public virtual Task<T> SendCommandAsync<T>(CommandDirection direction, string command, MashValue mashValue, ParameterType type) where T : class =>
        throw new NotSupportedException();

    /// <summary>
    /// Sends the line and returns the answer to the command, or throws TimeoutException when none
    /// comes in time.
    /// </summary>
    protected async Task<string> TransactAsync(string command, string line)
    {
        await _commandLock.WaitAsync();
        try
        {
            // The blocking port reads run on a pool thread, so the caller is not held for up to
            // the timeout.
            var answer = await Task.Run(() => Transact(command, line));
            _failuresInRow = 0;
            return answer;
        }
        catch (TimeoutException)
        {
            // Only timeouts count toward CommsHasFailed; other exceptions pass through and leave
            // the count as it was.
            _failuresInRow++;
            throw;
        }
        finally
        {
            // The release is in finally, so a failed command does not block the ones after it.
            _commandLock.Release();
        }
    }

    private string Transact(string command, string line)
    {
        Trace("TX", line);
        var bytes = Encoding.ASCII.GetBytes(line + "\r");
        _port.Write(bytes, 0, bytes.Length);

        var deadline = DateTime.UtcNow.AddMilliseconds(ResponseTimeoutMilliseconds);
        var received = new StringBuilder();
        var buffer = new byte[1];
        while (true)
        {
            // The deadline is fixed once, when the line is sent, so non-matching lines use up the
            // same second.
            var remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (remaining <= 0)
            {
                throw new TimeoutException($"{Name}: no answer to '{line}'");
            }

            // Each read waits only for what is left of the second. If no byte comes, the port
            // throws TimeoutException, which also ends the command as a timeout.
            _port.ReadTimeout = remaining;
            if (_port.Read(buffer, 0, 1) == 0)
            {
                continue;
            }

            var c = (char)buffer[0];
            if (c != '\r' && c != '\n')
            {
                received.Append(c);
                continue;
            }

            var reply = received.ToString();
            received.Clear();
            // A CR LF pair ends a line twice, so it gives an empty reply, which is skipped.
            if (reply.Length == 0)
            {
                continue;
            }

            Trace("RX", reply);
            // Other lines are dropped and the wait goes on; with command "FREQ", the reply "FREQ
            // 5" returns "5".
            if (reply.StartsWith(command))
            {
                return reply[command.Length..].Trim();
            }
        }
    }

    private void Trace(string direction, string line)
    {
        if (EnableTrace)
        {
            Log.Information("{Name} {Direction}: {Line}", Name, direction, line);
        }
    }

    public void Dispose()
    {
        // Disposing the transport closes its port.
        _port.Dispose();
    }
}
