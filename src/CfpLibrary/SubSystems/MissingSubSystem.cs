/*
 * A placeholder subsystem that reports itself as not present. It has no parameters, and each of
 * its operations does nothing and completes at once.
 */
using System.Threading.Tasks;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;

namespace CfpLibrary.SubSystems;

public class MissingSubSystem : SubSystemBase
{
    public override void Initialise(ICfpApplication system)
    {
    }

    public override string OwnerTag => "Missing";
    public override CfpParameter[] StatusParameters => [];
   public override CfpParameter[] ConfigParameters => [];

    public override Task WriteConfigParametersAsync() => Task.CompletedTask;

    public override Task WriteGlobalParametersAsync() => Task.CompletedTask;

    public override Task UpdateStatusParametersAsync() => Task.CompletedTask;

    public override string Name => "Missing Subsystem";
    public override bool IsPresent => false;

    public override void Dispose()
    {
        
    }
}
