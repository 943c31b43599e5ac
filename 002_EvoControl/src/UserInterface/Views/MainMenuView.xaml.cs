using System.Windows;
using System.Windows.Controls;
using EvoControl.ViewModels;

namespace EvoControl.UserInterface.Views
{
    /// <summary>
    /// The main menu page; a password box cannot be bound, so it hands its password to the view model.
    /// </summary>
    public partial class MainMenuView : UserControl
    {
        public MainMenuView()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainMenuViewModel menu)
                menu.Password = ((PasswordBox)sender).Password;
        }
    }
}
