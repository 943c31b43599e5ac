using System.Windows.Controls;

namespace EvoControl.UserInterface.Views
{
    /// <summary>
    /// The page of a SessionSettingsViewModel (its data context).
    /// </summary>
    public partial class SessionSettingsView : UserControl
    {
        public SessionSettingsView()
        {
            InitializeComponent();
        }
    }
}
