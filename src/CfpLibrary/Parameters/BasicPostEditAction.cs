/*
 * Wraps a callback as a post-edit action: with no message and no buttons, it stores the new value,
 * runs the callback, then skips the update.
 */
namespace CfpLibrary.Parameters;

public class BasicPostEditAction(Action action) : IParameterPostEditAction
{
    public string Message(CfpParameter parameter, string newValue) => null;
    public MessageBoxButtons MessageButtons => MessageBoxButtons.None;

    public Task<PostEditResult> OnYes(CfpParameter parameter, string newValue)
    {
        parameter.SetValue(newValue);
        action.Invoke();
        return Task.FromResult(PostEditResult.SkipUpdate);
    }

    /// <summary>
    /// There is no No choice to handle, so this throws.
    /// </summary>
    public Task<PostEditResult> OnNo(CfpParameter parameter) => throw new NotSupportedException();
}
