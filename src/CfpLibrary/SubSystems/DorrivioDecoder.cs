/*
 * Transport-connected subsystem base for decoders, adding only an abstract SupportsBars flag for
 * each concrete decoder to answer.
 */
using System.Net;
using CfpLibrary.DORRIVIO;

namespace CfpLibrary.SubSystems;

public abstract class DorrivioDecoder : ConnectedSubSystem
{
    protected DorrivioDecoder(ITransport transport, IPAddress ipAddress) : base(transport, ipAddress)
    {
    }

    public abstract bool SupportsBars { get; }
}
