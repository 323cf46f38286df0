using CfpLibrary.Parameters;

namespace CfpFrontEnd.Tools;

/// <summary>
/// The pages of parameters that a list view shows, by page index.
/// </summary>
public interface IListManager
{
    int MaxPageIndex { get; }

    IReadOnlyList<CfpParameter> GetVisibleParameters(int pageIndex);

    string GetTitle(int pageIndex);

    bool PasswordIsRequiredForEdit(int pageIndex);

    bool PasswordIsCorrect(int pageIndex, string password);
}
