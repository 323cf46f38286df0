/*
 * Supplies a status page's parameters from the application's status parameter entries, filtered to
 * one page by the base class.
 */
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using System.Collections.Generic;
using System.Linq;

namespace CfpFrontEnd.Tools;

class StatusPageEntry : ListPageEntry
{
    private readonly ICfpApplication _application;

    public StatusPageEntry(ICfpApplication application, ParameterPage pageFilter, string title)
        : base(pageFilter, title)
    {
        _application = application;
    }

    /// <summary>
    /// Evaluated anew on each read, unlike ConfigListEntry, so the current StatusParameters are
    /// used every time.
    /// </summary>
    protected override IEnumerable<CfpParameter> AllParameters =>
        _application.StatusParameters.Select(p => p.Parameter);
}
