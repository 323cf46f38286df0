/*
 * Tests the serial transports against a device behind a socat pseudo-terminal pair. PtyDevice
 * gathers bytes into lines ended by a carriage return, records each line, and writes back whatever
 * Answer returns for it. The tests check the wire format of text and MASH commands, that replies
 * are matched to their command, and that comms count as failed only after repeated timeouts. socat
 * must be installed for them to run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using CfpLibrary.DORRIVIO;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using RJCP.IO.Ports;

namespace CfpTests;

/// <summary>
/// A pseudo-terminal pair made by socat: the transport opens one end, and a stand-in device on
/// the other end answers each line it receives through Answer (null stays silent).
/// </summary>
internal sealed class PtyDevice : IDisposable
{
    private readonly Process _socat;
    private readonly SerialPortStream _deviceEnd;
    private readonly CancellationTokenSource _stop = new();

    public PtyDevice()
    {
        // The two pty paths are links created inside a new temporary folder.
        var folder = Directory.CreateTempSubdirectory("pty").FullName;
        TransportEnd = Path.Combine(folder, "transport");
        var deviceEnd = Path.Combine(folder, "device");
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={TransportEnd} pty,raw,echo=0,link={deviceEnd}");
        // socat creates the links after it starts, so the constructor waits up to five seconds for
        // both. Opening the device end fails if they never appear.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!(File.Exists(TransportEnd) && File.Exists(deviceEnd)) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }

        _deviceEnd = new SerialPortStream(deviceEnd, 115200, 8, Parity.None, StopBits.One);
        _deviceEnd.Open();
        // The short timeout lets Serve return to its loop and notice _stop.
        _deviceEnd.ReadTimeout = 50;
        Task.Run(Serve);
    }

    public string TransportEnd { get; }

    /// <summary>
    /// Tests may replace this between commands. It is read once for each complete line.
    /// </summary>
    public Func<string, string?> Answer { get; set; } = _ => null;

    /// <summary>
    /// Every complete line is recorded in order, without its carriage return.
    /// </summary>
    public ConcurrentQueue<string> Received { get; } = new();

    public SerialPortStream OpenTransportEnd()
    {
        var port = new SerialPortStream(TransportEnd, 115200, 8, Parity.None, StopBits.One);
        port.Open();
        return port;
    }

    private void Serve()
    {
        var line = new StringBuilder();
        var buffer = new byte[1];
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                if (_deviceEnd.Read(buffer, 0, 1) == 0)
                {
                    continue;
                }
            }
            catch (TimeoutException)
            {
                continue;
            }

            // Only a carriage return ends a line. Any other byte, including '\n', becomes part of
            // the line.
            if (buffer[0] != '\r')
            {
                line.Append((char)buffer[0]);
                continue;
            }

            Received.Enqueue(line.ToString());
            // The line is recorded before Answer runs, so a command stays recorded even when the
            // device stays silent.
            var answer = Answer(line.ToString());
            line.Clear();
            if (answer != null)
            {
                var bytes = Encoding.ASCII.GetBytes(answer + "\r");
                _deviceEnd.Write(bytes, 0, bytes.Length);
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The pause outlasts the 50 ms read timeout, so Serve stops reading before the port is
        // disposed.
        Thread.Sleep(100);
        _deviceEnd.Dispose();
        _socat.Kill();
        _socat.Dispose();
    }
}

public class SerialTransportTests
{
    [Fact]
    public async Task TextCommandsWriteAndReadBack()
    {
        using var device = new PtyDevice();
        var stored = new Dictionary<string, string>();
        // A query ending in '?' is answered with a noise line and then "tag value", so the
        // transport must pick out the line for its tag. A write stores the value and echoes the
        // line.
        device.Answer = line =>
        {
            if (line.EndsWith('?'))
            {
                var tag = line[..^1];
                return "noise\r" + tag + " " + stored.GetValueOrDefault(tag, "");
            }

            var parts = line.Split(' ', 2);
            stored[parts[0]] = parts.Length > 1 ? parts[1] : "";
            return line;
        };
        using var transport = new DorrivioSerialTransport("B330", device.OpenTransportEnd());

        // The write returns the echoed value "5", and the read finds the stored "5" after the
        // noise line.
        Assert.Equal("5", await transport.SendCommandAsync(CommandDirection.Write, "divm", "5"));
        Assert.Equal("5", await transport.SendCommandAsync(CommandDirection.Read, "divm", ""));
        // Writes go out as "tag value" and reads as "tag?".
        Assert.Equal(["divm 5", "divm?"], device.Received);
    }

    [Fact]
    public async Task SilentDeviceTimesOutThenFailsCommsUntilItAnswers()
    {
        using var device = new PtyDevice();
        using var transport = new DorrivioSerialTransport("IDU", device.OpenTransportEnd());

        // The first timeout alone does not mark comms as failed.
        await Assert.ThrowsAsync<TimeoutException>(() => transport.SendCommandAsync(CommandDirection.Read, "tser"));
        Assert.False(transport.CommsHasFailed);
        await Assert.ThrowsAsync<TimeoutException>(() => transport.SendCommandAsync(CommandDirection.Read, "tser"));
        await Assert.ThrowsAsync<TimeoutException>(() => transport.SendCommandAsync(CommandDirection.Read, "tser"));
        // After the third timeout in a row, comms count as failed.
        Assert.True(transport.CommsHasFailed);

        device.Answer = _ => "tser 1234";
        // One answered command clears the failure.
        Assert.Equal("1234", await transport.SendCommandAsync(CommandDirection.Read, "tser"));
        Assert.False(transport.CommsHasFailed);
    }

    [Fact]
    public async Task MashCommandsCarryJsonAndIntegersAsNumbers()
    {
        using var device = new PtyDevice();
        device.Answer = line => line.StartsWith("CGET") ? "CGET 42" : line.Split(' ')[0] + " ok";
        using var transport = new DorrivioMashSerialTransport("B150", device.OpenTransportEnd());

        // With ParameterType.Integer, the value "2" goes out as the JSON number 2.
        await transport.SendCommandAsync<string>(CommandDirection.Write, "CMER",
            new MashValue { module = "rx", path = "/demodulator1/dvbt/polarity", value = "2" }, ParameterType.Integer);
        // A reply of "CGET 42" returns just "42", without the command word.
        var value = await transport.SendCommandAsync<string>(CommandDirection.Read, "CGET",
            new MashValue { module = "rx", path = "/demodulator1/frequency" });

        Assert.Equal("42", value);
        Assert.Equal(
        [
            """CMER {"module":"rx","path":"/demodulator1/dvbt/polarity","value":2}""",
            """CGET {"module":"rx","path":"/demodulator1/frequency"}"""
        ], device.Received);
    }
}
