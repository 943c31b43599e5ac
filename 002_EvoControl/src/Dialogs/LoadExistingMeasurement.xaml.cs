using System.Windows;

namespace EvoControl.Dialogs
{
    /// <summary>
    /// Lists the stored measurements of a sample; OK with a selection closes with DialogResult true.
    /// The data context is a LoadExistingMeasurementsViewModel.
    /// </summary>
    public partial class LoadExistingMeasurement : Window
    {
        public LoadExistingMeasurement()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (((ViewModels.DialogModels.LoadExistingMeasurementsViewModel)DataContext).SelectedItem != null)
                DialogResult = true;
        }
    }
}
