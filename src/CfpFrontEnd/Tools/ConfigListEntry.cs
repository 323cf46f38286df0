/*
 * Supplies one configuration page's parameters, taken either from the application's config
 * parameter entries or from one subsystem's config parameters; the base class then keeps only
 * those on the given page.
 */
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using CfpLibrary.SubSystems;

namespace CfpFrontEnd.Tools;

class ConfigListEntry : ListPageEntry
{
    private readonly IReadOnlyList<CfpParameter> _parameters;

    public ConfigListEntry(ICfpApplication application, ParameterPage pageFilter, string title, string? editPassword = default)
        : base(pageFilter, title, editPassword)
    {
        // The list is built once here, so parameters added to the source afterwards are not picked
        // up by this entry.
        _parameters = application.ConfigParameters
            .Select(p => p.Parameter)
            .ToList();
    }

    public ConfigListEntry(ISubSystem subSystem, ParameterPage pageFilter, string title)
        : base(pageFilter, title)
    {
        _parameters = subSystem.ConfigParameters.ToList();
    }

    protected override IEnumerable<CfpParameter> AllParameters => _parameters;
}
