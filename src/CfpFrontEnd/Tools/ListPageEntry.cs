/*
 * Base for one titled page of a parameter list: subclasses supply every candidate parameter, and
 * Parameters keeps only those whose Page equals the filter given at construction, rebuilding the
 * list on each read.
 */
using CfpLibrary.Parameters;
using System.Collections.Generic;
using System.Linq;

namespace CfpFrontEnd.Tools;

abstract class ListPageEntry
{
    private readonly ParameterPage _pageFilter;

    protected ListPageEntry(ParameterPage pageFilter, string title, string? editPassword = default)
    {
        _pageFilter = pageFilter;
        Title = title;
        EditPassword = editPassword;
    }

    public IList<CfpParameter> Parameters => AllParameters
        .Where(IncludeParameter)
        .ToList();

    public string Title { get; }
    /// <summary>
    /// Null means the page can be edited without a password.
    /// </summary>
    public string? EditPassword { get; }

    private bool IncludeParameter(CfpParameter parameter) =>
        _pageFilter == parameter.Page;

    protected abstract IEnumerable<CfpParameter> AllParameters { get; }
}
