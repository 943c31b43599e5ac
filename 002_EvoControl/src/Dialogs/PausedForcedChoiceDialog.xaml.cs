using System;
using System.Windows;
using EvoControl.Measurement.Scripting;
using Olfactometer.Base;

namespace EvoControl.Dialogs
{
    /// <summary>
    /// Asked after each step of a step-by-step method: go on with the next step, repeat this
    /// one, finish the round or cancel the method. Closing the window chooses nothing.
    /// </summary>
    public partial class PausedForcedChoiceDialog : Window
    {
        private readonly MeasurementScriptBase _script;

        public StepByStepMethodAction ActionToTake { get; private set; } = StepByStepMethodAction.Nothing;

        public PausedForcedChoiceDialog(MeasurementScriptBase script, Device device)
        {
            InitializeComponent();
            _script = script;
            Title = script.Name;
            script.AllRepliesReceived += Script_AllRepliesReceived;
            Closed += (_, _) => script.AllRepliesReceived -= Script_AllRepliesReceived;
        }

        /// <summary>
        /// Raised on the seat thread once every panelist replied; shows why the method should end,
        /// if it should.
        /// </summary>
        private void Script_AllRepliesReceived(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(() => StatusText.Text = _script.ShouldContinueStepWise(out var message) ? string.Empty : message);
        }

        private void Choose(StepByStepMethodAction action)
        {
            ActionToTake = action;
            Close();
        }

        private void NextStep_Click(object sender, RoutedEventArgs e) => Choose(StepByStepMethodAction.NextStep);

        private void RepeatStep_Click(object sender, RoutedEventArgs e) => Choose(StepByStepMethodAction.RepeatStep);

        private void FinishRound_Click(object sender, RoutedEventArgs e) => Choose(StepByStepMethodAction.FinishRound);

        private void CancelMethod_Click(object sender, RoutedEventArgs e) => Choose(StepByStepMethodAction.CancelMethod);
    }
}
