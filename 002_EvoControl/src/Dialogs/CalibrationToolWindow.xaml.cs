/*
 * Shows a calibration tool window over a CalibrationToolViewModel, which serves as the data
 * context and handles every button. The main window owns it. A close is refused while a
 * calibration runs and no cancel has been requested. Once a close is allowed, both valves are
 * switched off. The view model is reset to its defaults each time a window is built.
 */
using EvoControl.UserInterface;
using EvoControl.ViewModels.HardwareTest;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace EvoControl.Dialogs
{
    /// <summary>
    /// The window of the calibration tool, whose
    /// steps, valves, script and file import/export are the CalibrationToolViewModel's.
    /// </summary>
    public sealed partial class CalibrationToolWindow : Window
    {
        private readonly CalibrationToolViewModel _viewModel;

        public CalibrationToolWindow(UserInterfaceHost mainWin, CalibrationToolViewModel viewModel)
        {
            this.Owner = mainWin;
            _viewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();

            this.Closing += (object sender, System.ComponentModel.CancelEventArgs e) =>
            {
                // The close button requests cancellation first, so its own close passes this
                // check.
                e.Cancel = viewModel.Running && !viewModel.StartCalibrationCommand.IsCancellationRequested;
                if (!e.Cancel)
                {
                    viewModel.MainValveState = false;
                    viewModel.ExtraValveState = false;
                }
            };
            // Runs after InitializeComponent so the bound controls already exist when the defaults
            // arrive.
            viewModel.ResetToDefaultCommand.Execute(null);
        }

        private void CloseCalibDialogButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.StartCalibrationCancelCommand.Execute(null);
            DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Acts as a start/stop toggle.
        /// </summary>
        private void StartCalibButton_Click(object sender, RoutedEventArgs e)
        {
            // Running decides the meaning of the same button: start when idle, cancel when busy.
            if (!_viewModel.Running)
                _viewModel.StartCalibrationCommand.Execute(null);
            else
                _viewModel.StartCalibrationCancelCommand.Execute(null);
        }

        private void AvailableDilution_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _viewModel.InsertStepCommand.Execute(null);
        }

        private void DilutionStepGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // CurrentItem is null when nothing is selected, and ScrollIntoView is skipped then.
            if (_viewModel.CurrentItem != null)
                DilutionStepGrid.ScrollIntoView(_viewModel.CurrentItem);
        }
    }
}
