/*
 * Wraps a callback as a post-read action that runs it, then reports that no update should follow.
 */
namespace CfpLibrary.Parameters;

public class BasicPostReadAction(Action action) : IParameterPostReadAction
{
    public Task<PostReadResult> triggerAction(CfpParameter parameter)
    {
        action.Invoke();
        return Task.FromResult(PostReadResult.SkipUpdate);
    }
}
