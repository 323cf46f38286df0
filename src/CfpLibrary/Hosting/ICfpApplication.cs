/*
 * Host surface that alarms and subsystems see: alarm registration, the config and status parameter
 * lists, the subsystems, and the content root path.
 */
using System.Collections.Generic;
using CfpLibrary.Alarms;
using CfpLibrary.Parameters;
using CfpLibrary.SubSystems;

namespace CfpLibrary.Hosting
{
    public interface ICfpApplication
    {
        void RegisterAlarm(Alarm alarm);

        IReadOnlyList<OwnedParameter> ConfigParameters { get; }
        IReadOnlyList<OwnedParameter> StatusParameters { get; }

        IEnumerable<ISubSystem> SubSystems { get; }

        public string ContentRootPath { get; }
    }
}
