using System.Windows.Controls;

namespace EvoControl.UserInterface.Views
{
    /// <summary>
    /// The page of a PanelistSelectionViewModel (its data context).
    /// </summary>
    public partial class PanelistSelectionView : UserControl
    {
        public PanelistSelectionView()
        {
            InitializeComponent();
        }
    }
}
