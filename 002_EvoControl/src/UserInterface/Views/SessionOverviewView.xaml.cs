using System.Windows.Controls;

namespace EvoControl.UserInterface.Views
{
    /// <summary>
    /// The page of a SessionOverviewViewModel (its data context).
    /// </summary>
    public partial class SessionOverviewView : UserControl
    {
        public SessionOverviewView()
        {
            InitializeComponent();
        }
    }
}
