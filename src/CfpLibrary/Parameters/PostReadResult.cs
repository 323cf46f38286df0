/*
 * Returned by post-read actions to apply the read value or skip it.
 */
namespace CfpLibrary.Parameters
{
	public enum PostReadResult
	{
		UpdateParameter = 0,
		SkipUpdate = 1,
	}
}
