namespace CfpFrontEnd.Tools;

/// <summary>
/// Lock shown in the title bar: none, or a page that needs a password to edit, locked or
/// unlocked.
/// </summary>
public enum LockState
{
    NoLock = 0,
    Unlocked = 1,
    Locked = 2
}
