using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Measurement.Scripting;
using Microsoft.Extensions.DependencyInjection;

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

    /// <summary>
    /// Tells the user, over the host window, that the LIMS could not be reached and why. The
    /// window types stay in here, so a page's method that calls this runs without WPF until it does.
    /// </summary>
    protected static void ShowLimsError(IServiceProvider serviceProvider, string reason) =>
        System.Windows.MessageBox.Show(serviceProvider.GetRequiredService<UserInterface.UserInterfaceHost>(), string.Format(Properties.Resources.LIMSAccessError, reason), Properties.Resources.ErrorNoun,
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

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
