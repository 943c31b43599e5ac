using System.Windows.Controls;

namespace EvoControl.UserInterface.Views
{
    /// <summary>
    /// The page of a SampleSelectionViewModel (its data context).
    /// </summary>
    public partial class SampleSelectionView : UserControl
    {
        public SampleSelectionView()
        {
            InitializeComponent();
        }
    }
}
