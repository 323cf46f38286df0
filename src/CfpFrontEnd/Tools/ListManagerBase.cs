/*
 * Serves pages by index from the ordered _pageEntries list that subclasses fill in their
 * constructors; an index outside 0 to MaxPageIndex throws from the list indexer.
 */
using CfpLibrary.Parameters;
using System.Collections.Generic;
using System.Linq;

namespace CfpFrontEnd.Tools;

class ListManagerBase : IListManager
{
    /// <summary>
    /// Yields -1 when no pages have been added.
    /// </summary>
    public int MaxPageIndex => _pageEntries.Count - 1;

    public IReadOnlyList<CfpParameter> GetVisibleParameters(int pageIndex) =>
        _pageEntries[pageIndex] .Parameters
        .Where(param => !param.Hidden)
        .ToList();

    public string GetTitle(int pageIndex) => _pageEntries[pageIndex].Title;

    public bool PasswordIsRequiredForEdit(int pageIndex) => _pageEntries[pageIndex].EditPassword != null;

    /// <summary>
    /// A page without a password rejects every input because Equals against null is false; the
    /// password argument itself must not be null.
    /// </summary>
    public bool PasswordIsCorrect(int pageIndex, string password) =>
        password.Equals(_pageEntries[pageIndex].EditPassword);

    protected readonly List<ListPageEntry> _pageEntries = new();
}
