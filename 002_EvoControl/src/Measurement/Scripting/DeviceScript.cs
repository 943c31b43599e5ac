using System;
using System.Threading;
using System.Threading.Tasks;
using EvoControl.ViewModels;
using Olfactometer;
using Olfactometer.Base;
using Olfactometer.TouchInterface;
using Serilog;

namespace EvoControl.Measurement.Scripting;

public abstract class DeviceScript : IDeviceStateSupplier
{
    protected static readonly ILogger Logger = Log.ForContext<DeviceScript>();

    public bool ShowMessagesAsTaskDescription { get; set; }
    public string Name { get; set; }
    public string ErrorMessage { get; set; }

    public Device Olfactometer { get; set; }
    protected CancellationToken Token { get; set; }
    public IProgress<int>? ProgressReporter { get; set; }
    public bool ReportsProgress { get; set; }


    protected abstract bool TaskMethod();

    protected void Pause(int msecs, bool forceWait = false)
    {
        if (forceWait)
        {
            Task.Delay(msecs).Wait();
        }
        else
        {
            // Cancelling Token makes Wait throw, which is how a running script is aborted
            // mid-pause; forceWait keeps waiting regardless.
            Task.Delay(msecs, Token).Wait();
        }
    }

    protected void Pause(TimeSpan ts, bool forceWait = false)
    {
        // Fractional milliseconds are truncated by the cast.
        Pause((int)ts.TotalMilliseconds, forceWait);
    }

    protected void OnDeviceStateUpdate(DeviceStateEventArgs deviceStateEventArgs)
    {
        DeviceState?.Invoke(this, deviceStateEventArgs);
    }

    public async Task<bool> Run(CancellationToken ct)
    {
        Token = ct;

        try
        {
            // The task is created cold and started only after the continuation is attached, so
            // clean-up runs however TaskMethod ends, including cancellation before start. The
            // caller goes on once the clean-up is done, so it never races the next script.
            var mainTask = new Task<bool>(TaskMethod, ct, TaskCreationOptions.LongRunning);
            var cleanUp = mainTask.ContinueWith(_ => CleanUpContinuation());

            Logger.Information("Starting device script {Name}", Name);
            mainTask.Start();
            await Task.WhenAny(cleanUp); // waits for the clean-up without taking on its faults
            return await mainTask;
        }
        catch (OperationCanceledException)
        {
            Logger.Information("Task canceled {Name}", Name);
            // Cancellation counts as success: the caller asked for it.
            return true; // we have canceled the device script and thus achieved what we wanted
        }
        catch (AggregateException ae)
        {
            // Cancelled delays inside Wait surface wrapped in an AggregateException; those are not
            // logged as warnings and count as success, any other fault as failure.
            if (ae.InnerException is not TaskCanceledException)
            {
                foreach (var e in ae.InnerExceptions)
                {
                    Logger.Warning(e, "unexpected aggregate exception {ExceptionMessage}", e.Message);
                }
            }

            if (ae.InnerException != null)
            {
                Console.WriteLine(ae.InnerException);
            }

            return ae.InnerException is TaskCanceledException;
        }
        catch (Exception e)
        {
            Logger.Error("Unexpected exception during task execution: {OtherExceptionMessage}", e.Message);
            // Only exceptions that are neither cancellation nor aggregate report failure.
            return false;
        }
    }

    /// <summary>
    /// Runs as a continuation on a pool thread after TaskMethod, even when it faulted or was
    /// cancelled; overrides must not assume the script finished.
    /// </summary>
    protected virtual bool CleanUpContinuation()
    {
        Logger.Information("Running base script clean up procedure for script {Name}", Name);
        return true;
    }

    protected void OnProgress(int percentage)
    {
        ProgressReporter?.Report(percentage);
    }

    public event EventHandler<EvoMessageEventArgs>? EvoMessageEvent;

    protected void OnEvoMessageEvent(string msg)
    {
        OnEvoMessageEvent(new EvoMessageEventArgs { Message = msg, IsError = false, IsSuccess = false });
    }

    protected void OnEvoMessageEvent(EvoMessageEventArgs e)
    {
        EvoMessageEvent?.Invoke(this, e);
    }


    public event EventHandler<DeviceStateEventArgs>? DeviceState;
}
