/*
 * Returned by post-edit actions to apply the edited value or skip it.
 */
namespace CfpLibrary.Parameters
{
	public enum PostEditResult
	{
		UpdateParameter = 0,
		SkipUpdate = 1,
	}
}
