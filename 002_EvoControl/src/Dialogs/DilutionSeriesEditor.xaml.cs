using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvoControl.ViewModels;
using Olfactometer.Motors;

namespace EvoControl.Dialogs
{
    /// <summary>
    /// Edits the session's dilution series; OK closes with DialogResult true. The data context is
    /// a SeriesEditorViewModel.
    /// </summary>
    public partial class DilutionSeriesEditor : Window
    {
        public DilutionSeriesEditor()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// Drags the selected available dilution, where its list may start a drag.
        /// </summary>
        private void AvailableDilutions_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && sender is ListBox { DataContext: DilutionSeriesViewModel { CanStartDrag: true, SelectedDilution: { } step } } list)
                DragDrop.DoDragDrop(list, step, DragDropEffects.Copy);
        }

        /// <summary>
        /// A dilution dropped on the selected series is added at its end.
        /// </summary>
        private void SelectedDilutions_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(typeof(DilutionSetting)) is DilutionSetting step)
                ((DilutionSeriesViewModel)((FrameworkElement)sender).DataContext).Steps.Add(step);
        }
    }
}
