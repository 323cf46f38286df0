    using System;
    using System.Threading.Tasks;
    using CfpLibrary.Hosting;
    using CfpLibrary.Parameters;
    using JetBrains.Annotations;

namespace CfpLibrary.SubSystems
{
	/// <summary>
	/// Contract for one attached radio or camera subsystem.
	/// </summary>
	public interface ISubSystem : IDisposable
	{
		/// <summary>Instance initialisation method.
		/// This needs to load the relevant parameters from files, so must be called as the very first method on the instance fresh out of the constructor</summary>
		void Initialise(ICfpApplication system);

        CfpParameter[] StatusParameters { get; }

        CfpParameter[] ConfigParameters { get; }

        public Task WriteConfigParametersAsync();
        
        public Task WriteGlobalParametersAsync();
        
		public Task UpdateStatusParametersAsync();

        /// <summary>
        /// Marked never to return null for any tag, so an unknown tag must be handled inside the
        /// implementation.
        /// </summary>
        [NotNull]
		public CfpParameter GetParameter(string tag);

        public string Name { get; }
        /// <summary>
        /// False when the subsystem is not fitted or not answering; callers should check it before
        /// sending commands.
        /// </summary>
        public bool IsPresent { get; }

        public string OwnerTag { get; }
	}
}
