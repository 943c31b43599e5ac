using System.Windows;

namespace EvoControl.Dialogs
{
    /// <summary>
    /// Picks a flush method and starts or stops it; the data context is a FlushDialogViewModel.
    /// </summary>
    public partial class FlushDialog : Window
    {
        public FlushDialog()
        {
            InitializeComponent();
        }
    }
}
