/*
 * Base for subsystems that expose status and config parameter arrays. It provides tag lookup
 * across both arrays, clearing of save flags after a write, and shared option lists.
 */
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;

namespace CfpLibrary.SubSystems
{
    public abstract class SubSystemBase : ISubSystem, IDisposable
    {
        public abstract void Initialise(ICfpApplication system);

        public abstract CfpParameter[] StatusParameters { get; }

        public abstract CfpParameter[] ConfigParameters { get; }

        /// <summary>
        /// Searches status parameters before config ones, so a tag present in both resolves to the
        /// status entry. An unknown tag yields a new Invalid-group placeholder on each call.
        /// </summary>
        public CfpParameter GetParameter(string tag)
        {
            return StatusParameters.FirstOrDefault(p => p.Tag == tag)
                ?? ConfigParameters.FirstOrDefault(p => p.Tag == tag)
                ?? CfpParameter.NullParameter(tag);
        }

        public int WebInterfacePort { get; init; }
        public string WebProtocol { get; init; } = "http";

        /// <summary>
        /// Subclasses call this after sending values, so the parameters stop reporting NeedsSaving.
        /// </summary>
        protected void ClearWriteFlags(IEnumerable<CfpParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                parameter.ClearSaveFlag();
            }
        }

        public abstract Task WriteConfigParametersAsync();

        public abstract Task WriteGlobalParametersAsync();

        public abstract Task UpdateStatusParametersAsync();

        public abstract string Name { get; }

        public abstract bool IsPresent { get; }

        public abstract string OwnerTag { get; }

        /// <summary>
        /// Shared across every subsystem as option values 0 and 1.
        /// </summary>
        protected static readonly ParameterOption[] OffOnOptions = new[] {
            new ParameterOption(0, "Off"),
            new ParameterOption(1, "On")
        };
        protected static ParameterOption[] EmptyOptions = Array.Empty<ParameterOption>();
        public abstract void Dispose();
    }

}
