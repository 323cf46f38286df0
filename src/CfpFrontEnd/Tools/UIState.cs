/*
 * Holds UI state for the Blazor front end: the page title, the lock state, the parameter being
 * edited, a message box and a screen-saver deadline. Callers await edits and message answers
 * through TaskCompletionSource tasks. StartEditing must come before FinishEditing, and
 * ShowMessageAndWait before SetMessageResult. A one-second timer raises OnChange for subscribers
 * and polls the system for parameter ownership queries. Components derived from UpdatingComponent
 * subscribe with EnableUpdates and unsubscribe on Dispose.
 */
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using Microsoft.AspNetCore.Components;
using Serilog;

using System.Runtime.InteropServices;

namespace CfpFrontEnd.Tools;

public class UIState : IDisposable
{
    public LockState LockState { get; private set; }
    public CfpParameter? CurrentEditParameter { get; private set; }

    public string? MessageText { get; private set; }

    public MessageBoxButtons MessageButtons { get; private set; }

    public OwnedParameter? OwnershipQueryParameter { get; private set; }

    private readonly NavigationManager _navManager;
    private readonly EpsilonSystem _system;
    /// <summary>
    /// Recreated on each non-null ShowMessage, so ShowMessageAndWait returns the task for the
    /// newest message.
    /// </summary>
    private TaskCompletionSource<bool> _messageBoxCompletion = new();
    /// <summary>
    /// Recreated by StartEditing and completed once by FinishEditing with the success flag.
    /// </summary>
    private TaskCompletionSource<bool> _editComplete = new();
    private readonly System.Threading.Timer _timer;
    private int _updateCount = 0;
    private DateTime _screenSaverDueAt;

    public string PageTitle { get; private set; } = "Unknown";

    public UIState(NavigationManager navManager, EpsilonSystem system)
    {
        _navManager = navManager;
        _system = system;
        // Calls TimerUpdate on a thread-pool thread, first after one second and then every second
        // until Dispose.
        _timer = new Timer(TimerUpdate, null, 1000, 1000);
        ResetScreenSaverTimer();
    }

    public void StartEditing(CfpParameter parameter)
    {
        CurrentEditParameter = parameter;
        _editComplete = new();
    }

    public async Task FinishEditing(string newValue, bool success)
    {
        var parameter = CurrentEditParameter;
        if (parameter == null)
        {
            Log.Error("FinishEditing called with no current edit parameter");
            return;
        }

        // On success, an optional PostEditAction decides whether the value is stored. If it
        // returns a prompt, the user's answer chooses OnYes or OnNo. With no prompt, OnYes runs
        // directly. Only an UpdateParameter result writes newValue.
        if (success)
        {
            var result = PostEditResult.UpdateParameter;
            if (parameter.PostEditAction is { } action)
            {
                // Check for a post-edit prompt
                var message = action.Message(parameter, newValue);
                if (message != null)
                {
                    var yes = await ShowMessageAndWait(message, action.MessageButtons);
                    if (yes)
                    {
                        result = await action.OnYes(parameter, newValue);
                    }
                    else
                    {
                        result = await action.OnNo(parameter);
                    }
                }
                else
                {
                    result = await action.OnYes(parameter, newValue);
                }
            }

            if (result == PostEditResult.UpdateParameter)
            {
                parameter.SetValue(newValue);
            }
        }

        // Cleared before the task completes, so code resuming from WhenEditFinished sees that no
        // edit is in progress.
        CurrentEditParameter = null;
        _editComplete.SetResult(success);
    }

    public Task<bool> WhenEditFinished() => _editComplete.Task;

    public void ResetScreenSaverTimer()
    {
        // The setting is an index: 0, 1 and 2 give 1, 5 and 10 minutes, and any other value gives
        // 1000 minutes. A value of 1 sets the deadline five minutes from now.
        var timeout = _system.SupervisorDevice.GetParameter("screensave").IntValue;
        switch (timeout)
        {
            case 0: _screenSaverDueAt = DateTime.UtcNow + TimeSpan.FromMinutes(1); break;
            case 1: _screenSaverDueAt = DateTime.UtcNow + TimeSpan.FromMinutes(5); break;
            case 2: _screenSaverDueAt = DateTime.UtcNow + TimeSpan.FromMinutes(10); break;
            default: _screenSaverDueAt = DateTime.UtcNow + TimeSpan.FromMinutes(1000); break;
        }
    }

    /* Background thread updates go here */
    private void TimerUpdate(object? state)
    {
        try
        {
            TriggerUpdate();
            // Overwritten on every tick, possibly with null.
            OwnershipQueryParameter = _system.CheckForParameterQueries();
        }
        catch (Exception x)
        {
            Log.Error(x, "Exception in UIState.TimerUpdate");
        }
    }

    public async Task SetPageTitleAsync(string title, LockState lockState = LockState.NoLock)
    {
        Log.Information("Setting page title to {Title}", title);
        PageTitle           = title;
        LockState            = lockState;
        ResetScreenSaverTimer();
        await TriggerUpdate();
    }

    /// <summary>
    /// Each read increments the counter, so successive reads give 1, 2, 3 and so on.
    /// </summary>
    public int UpdateCount => ++_updateCount;

    public event Func<Task>? OnChange;

    /// <summary>
    /// Runs every subscribed handler and waits for all of them. With no subscribers, the empty
    /// array yields a completed task.
    /// </summary>
    public Task TriggerUpdate() => Task.WhenAll(OnChange?.GetInvocationList().Cast<Func<Task>>().Select(handler => handler()) ?? []);

    /// <summary>
    /// True only when the page was reached through a localhost address and the process runs on
    /// Linux.
    /// </summary>
    public bool RunningOnFrontPanel => _navManager.BaseUri.Contains("localhost", StringComparison.OrdinalIgnoreCase) && IsLinux;

    public bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    public void ShowMessage(string? text, MessageBoxButtons buttons = MessageBoxButtons.Ok)
    {
        // A null text closes the box and keeps the current completion source, so SetMessageResult
        // can still complete it.
        if (text != null)
        {
            _messageBoxCompletion = new();
        }
        MessageText    = text;
        MessageButtons = buttons;
        ResetScreenSaverTimer();
        TriggerUpdate();
    }

    public Task<bool> ShowMessageAndWait(string text, MessageBoxButtons buttons = MessageBoxButtons.Ok)
    {
        ShowMessage(text, buttons);
        return _messageBoxCompletion.Task;
    }

    public void Dispose() => _timer.Dispose();

    /// <summary>
    /// Shown only on the front panel once the deadline has passed. Messages and title changes push
    /// the deadline back.
    /// </summary>
    public bool ScreenSaverActive => DateTime.UtcNow >= _screenSaverDueAt && RunningOnFrontPanel;

    public void ClearOwnershipQuery() => OwnershipQueryParameter = null;

    public void SetMessageResult(bool result)
    {
        ShowMessage(null);  // Clear the current message box
        // SetResult throws if this message's task has already been completed.
        _messageBoxCompletion?.SetResult(result);
    }

}

/// <summary>
/// Base for components that re-render on OnChange. InvokeAsync moves StateHasChanged onto the
/// component's dispatcher, because the timer raises the event on another thread.
/// </summary>
public class UpdatingComponent : ComponentBase, IDisposable
{
    [Inject] protected UIState UIState { get; set; } = null!;

    /// <summary>
    /// Removing a handler that was never added has no effect.
    /// </summary>
    public virtual void Dispose() => UIState.OnChange -= DoUpdate;

    protected void EnableUpdates() => UIState.OnChange += DoUpdate;

    protected virtual async Task DoUpdate() => await InvokeAsync(StateHasChanged);
}
