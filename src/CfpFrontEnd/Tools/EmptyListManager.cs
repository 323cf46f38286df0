/*
 * Describes a list with a single page, index 0, that has no parameters, an empty title and no
 * password requirement, while rejecting every password.
 */
using CfpLibrary.Parameters;
using System.Collections.Generic;

namespace CfpFrontEnd.Tools;

class EmptyListManager : IListManager
{
    public int MaxPageIndex => 0;

    public IReadOnlyList<CfpParameter> GetVisibleParameters(int pageIndex) => Array.Empty<CfpParameter>();

    public string GetTitle(int pageIndex) => "";

    public bool PasswordIsRequiredForEdit(int pageIndex) => false;

    public bool PasswordIsCorrect(int pageIndex, string password) => false;
}
