using System.Windows;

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
    }
}
