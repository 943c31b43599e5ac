/*
 * Drives a dialog that starts a flushing script on the olfactometer and lets the same button
 * cancel it. One command, ToggleFlush, serves both roles: while IsFlushing is false it builds a
 * FlushingScript from the chosen method descriptor and awaits it, and while true it cancels the
 * shared token source. Because concurrent executions are allowed, a second press can run while the
 * first is still awaiting the script. IsFlushing drives both the button label and whether the
 * command can execute. Dispose releases the token source.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Measurement.Scripting.Flushing;
using EvoControl.Properties;
using EvoControl.UserInterface;
using Olfactometer.Base;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace EvoControl.ViewModels.DialogModels
{
    public sealed partial class FlushDialogViewModel: ObservableObject, IDisposable
    {
        /// <summary>
        /// Replaced by a new script on every start; only the latest run is referenced.
        /// </summary>
        private FlushingScript _script;

        private readonly Device _device;
        private readonly UserInterfaceHost _mainWindow;
        private readonly SessionViewModel _session;

        /// <summary>
        /// Shared between the starting and the cancelling call of ToggleFlush; after a cancellation
        /// it is swapped for a fresh source on the next start.
        /// </summary>
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();

        public FlushDialogViewModel(Device device, UserInterfaceHost mainWindow, SessionViewModel session)
        {
            _device = device;
            _mainWindow = mainWindow;
            _session = session;
        }

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ToggleFlushCommand))]
        private FlushMethodDescriptor methodDescriptor;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ToggleFlushCommand))]
        [NotifyPropertyChangedFor(nameof(StartStopButtonLabel))]
        private bool isFlushing;

        /// <summary>
        /// While flushing the button stays enabled so it can cancel; otherwise a start needs a
        /// selected method descriptor.
        /// </summary>
        public bool CanToggleFlush => IsFlushing || (!IsFlushing && MethodDescriptor != null);

        public string StartStopButtonLabel => IsFlushing ? Resources.Cancel : Resources.StartVerb;

        [RelayCommand(CanExecute = nameof(CanToggleFlush), AllowConcurrentExecutions = true)]
        private async Task ToggleFlush()
        {
            if (IsFlushing)
            {
                await _tokenSource.CancelAsync();
                return;
            }

            // The message box is modal, so the script is not built or run until the user confirms.
            if (MethodDescriptor.DetachedSampleRequired)
            {
                MessageBox.Show(_mainWindow, Resources.FlushingBagWarning, Resources.AttentionNoun,
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // Determine whether we need the extra valve
            bool needExtravalve = (_session.SelectedMethod?.CupCount == 2);

            // Two cups on the session's selected method request the extra valve; a null selected
            // method yields false.
            _script = new FlushingScript()
            {
                Method = MethodDescriptor.MethodKey,
                Name = "Flush",
                ReportsProgress = false,
                Olfactometer = _device,
                NeedsExtraValve = needExtravalve,
            };

            IsFlushing = true;

            try
            {
                // A source cancelled by an earlier run would end this run at once, so it is
                // disposed and replaced first.
                if (_tokenSource.Token.IsCancellationRequested)
                {
                    _tokenSource?.Dispose();
                    _tokenSource = new CancellationTokenSource();
                }

                await _script.Run(_tokenSource.Token);
            }
            finally
            {
                // Runs whether the script completes, throws or stops on cancellation, so the
                // button always returns to its start state.
                IsFlushing = false;
            }
        }

        public void Dispose()
        {
            _tokenSource?.Dispose();
        }
    }
}
