using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace CfpLibrary.Hosting;

/// <summary>
/// Provides a background update timer which calls into the EpsilonSystem periodic poll method
/// with the desired periodicity. By handling this in hosting code the epsilon code is more
/// decoupled from the environment it runs in.
/// </summary>
public class BackgroundUpdateTimer : BackgroundService
{
    private const int UpdateInterval = 1000;

    private readonly EpsilonSystem _system;

    public BackgroundUpdateTimer(EpsilonSystem system)
    {
        _system = system;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The start is taken before the update so that the update's own run time counts toward
            // the one-second period.
            var startTime = DateTime.UtcNow;
            
            // Protect against unhandled error thrown in DoPeriodicUpdate
            try
            {
                await _system.DoPeriodicUpdate();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unhandled exception in tick");
            }

            // Waits for whatever is left of the one-second period, so the interval is measured
            // start to start. Cancellation surfaces here as an exception that ends the loop.
            await Task.Delay(UpdateInterval - ExecutionTime(startTime, UpdateInterval), stoppingToken);
        }
    }

    /// <summary>
    /// The loop delay is adjusted for the execution time of the processing required.
    /// This time is clipped to avoid the loop never completing.
    /// </summary>
    /// <returns>Milliseconds time taken to execute the timer</returns>
    private static int ExecutionTime(DateTime startTime, int desiredMilliseconds)
    {
        var endTime = DateTime.UtcNow;
        var execTime = (int)(endTime - startTime).TotalMilliseconds;

        // The execution time is clipped to 100 ms under the period, so the delay is never below
        // 100 ms. A 950 ms tick waits 100 ms; a 3000 ms tick also waits 100 ms instead of going
        // negative.
        return Math.Min(desiredMilliseconds - 100, execTime);
    }
}
