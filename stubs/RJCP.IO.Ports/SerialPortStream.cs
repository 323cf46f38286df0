// Stand-in for the RJCP.IO.Ports package (NuGet "SerialPortStream"), which is not served here.
// It holds only the members this project calls and hands the real work on to System.IO.Ports.

namespace RJCP.IO.Ports;

public enum Parity
{
    None = System.IO.Ports.Parity.None
}

public enum StopBits
{
    One = System.IO.Ports.StopBits.One
}

/// <summary>
/// A serial port as a Stream, opened with Open.
/// </summary>
public class SerialPortStream : Stream
{
    private readonly System.IO.Ports.SerialPort _port;

    public SerialPortStream(string port, int baud, int data, Parity parity, StopBits stopbits)
    {
        _port = new System.IO.Ports.SerialPort(port, baud, (System.IO.Ports.Parity)parity, data,
            (System.IO.Ports.StopBits)stopbits);
    }

    public void Open() => _port.Open();

    public bool IsOpen => _port.IsOpen;

    public override bool CanRead => _port.IsOpen;
    public override bool CanWrite => _port.IsOpen;
    public override bool CanSeek => false;
    public override bool CanTimeout => true;

    /// <summary>
    /// Milliseconds; a read that gets no byte in this time throws TimeoutException.
    /// </summary>
    public override int ReadTimeout
    {
        get => _port.ReadTimeout;
        set => _port.ReadTimeout = value;
    }

    public override int WriteTimeout
    {
        get => _port.WriteTimeout;
        set => _port.WriteTimeout = value;
    }

    public override int Read(byte[] buffer, int offset, int count) => _port.Read(buffer, offset, count);

    public override void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);

    public override void Flush() => _port.BaseStream.Flush();

    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _port.Dispose();
        }
        base.Dispose(disposing);
    }
}
