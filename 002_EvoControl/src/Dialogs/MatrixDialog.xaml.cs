using System.Windows;

namespace EvoControl.Dialogs
{
    /// <summary>
    /// Shows the reply matrix of a round: one row per panel member, one column per series step.
    /// The data context is a MatrixViewModel.
    /// </summary>
    public partial class MatrixDialog : Window
    {
        public MatrixDialog()
        {
            InitializeComponent();
        }
    }
}
