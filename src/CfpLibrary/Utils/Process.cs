using System.Diagnostics;
using Serilog;

namespace CfpLibrary.Utils;

public class ProcessProgress
{
    /// <summary>
    ///     True if the report is an error
    /// </summary>
    public bool Error { get; set; }
        
    /// <summary>
    ///     Text is a line of text.
    /// </summary>
    public string? Text { get; set; }
}

public class ProcessRunner
{
    /// <summary>
    /// Output is redirected and the shell is not used, so the application path and arguments run
    /// directly and every line is reported through progress.
    /// </summary>
    public static async Task<int> RunAsync(string application, string? arguments, string directory, IProgress<ProcessProgress> progress, CancellationToken ct)
    {
        Log.Information("Running process {Process} with {Args}", application, arguments);

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo (application, arguments)
            {
                WorkingDirectory = directory,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            }, 
            EnableRaisingEvents = true,
        };
            
        return await RunAsync(process, progress, ct).ConfigureAwait(false);
    }

    /// <returns>Process shell return code</returns>
    private static async Task<int> RunAsync(Process process, IProgress<ProcessProgress> progress, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<int>();

        // Exited only fires because EnableRaisingEvents is set before Start. WaitForExit lets the
        // redirected output drain first, so every line is reported before the task completes.
        process.Exited += (_, _) =>
        {
            process.WaitForExit();
            tcs.TrySetResult(process.ExitCode);
        };
        // A null Text marks the end of that stream, so receivers must allow for it.
        process.OutputDataReceived += (_, e) => progress.Report(new ProcessProgress { Error = false, Text = e.Data });
        process.ErrorDataReceived += (_, e) => progress.Report(new ProcessProgress { Error = true, Text = e.Data });

        process.EnableRaisingEvents = true;
            
        // Cancelling kills the process and cancels the task instead of waiting for the exit code.
        // The registration ends with the run, so a later cancel touches neither.
        using var registration = ct.Register(() =>
        {
            process.Kill();
            tcs.TrySetCanceled();
        });
            
        process.Start();
        // Line reading can only begin after Start, else Process throws.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
            
        return await tcs.Task;
    }
}
