using System.Windows;
using EvoControl.ViewModels;
using Olfactometer.Base;

namespace EvoControl.UserInterface
{
    /// <summary>
    /// The main window: shows the current page of the main view model and owns the dialogs.
    /// </summary>
    public partial class UserInterfaceHost : Window
    {
        public SessionViewModel Session { get; set; }

        /// <summary>
        /// The device, for the calibration dialog of the older version.
        /// </summary>
        public Device Olfactometer { get; set; }

        public UserInterfaceHost()
        {
            InitializeComponent();
        }
    }
}
