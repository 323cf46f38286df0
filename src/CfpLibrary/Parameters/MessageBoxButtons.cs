/*
 * The button set an edit confirmation offers, returned by IParameterPostEditAction.MessageButtons.
 */
namespace CfpLibrary.Parameters
{
    public enum MessageBoxButtons
    {
        None = 0,
        Ok = 1,
        OkCancel = 2,
        YesNo = 3
    }
}
