using System.Windows;
using EvoControl.ViewModels;

namespace EvoControl.UserInterface
{
    /// <summary>
    /// The main window: shows the current page of the main view model and owns the dialogs.
    /// </summary>
    public partial class UserInterfaceHost : Window
    {
        public SessionViewModel Session { get; set; }

        public UserInterfaceHost()
        {
            InitializeComponent();
        }
    }
}
