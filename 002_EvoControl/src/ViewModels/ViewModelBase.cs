using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Measurement.Scripting;

namespace EvoControl.ViewModels;

/// <summary>
/// Base of every page the host window shows: its header, a busy flag, and the device script
/// operation that runs behind a progress indicator with a message and a cancel button.
/// </summary>
public abstract partial class ViewModelBase : ObservableValidator
{
    [ObservableProperty] private string _header = string.Empty;

    [ObservableProperty] private bool _isWorking;

    /// <summary>
    /// The message of the running script operation; null while none runs.
    /// </summary>
    [ObservableProperty] private string? _operationMessage;

    [ObservableProperty] private int _operationProgress;

    [ObservableProperty] private bool _operationCancellable;

    private CancellationTokenSource? _operationCancellation;
    private bool _operationCancelledByUser;

    /// <summary>
    /// Called by the navigation service once the page is the current one.
    /// </summary>
    public virtual void OnNavigateToCompleted()
    {
    }

    /// <summary>
    /// Runs the script until it ends by itself or the duration has passed, whichever is first.
    /// </summary>
    /// <returns>true when the user cancelled the operation before that</returns>
    protected async Task<bool> StartScriptOperation(DeviceScript script, string message, TimeSpan? duration, bool cancellable)
    {
        using var cancellation = duration is { } limit ? new CancellationTokenSource(limit) : new CancellationTokenSource();
        _operationCancellation = cancellation;
        _operationCancelledByUser = false;
        OperationCancellable = cancellable;
        OperationProgress = 0;
        OperationMessage = message;
        script.ProgressReporter = new Progress<int>(p => OperationProgress = p);
        try
        {
            await script.Run(cancellation.Token);
        }
        finally
        {
            OperationMessage = null;
            _operationCancellation = null;
        }

        return _operationCancelledByUser;
    }

    [RelayCommand]
    private void CancelOperation()
    {
        if (!OperationCancellable || _operationCancellation == null)
        {
            return;
        }

        _operationCancelledByUser = true;
        _operationCancellation.Cancel();
    }
}
