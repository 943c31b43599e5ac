/*
 * Code-behind of a WPF view that does nothing beyond loading its XAML.
 */
using System.Windows.Controls;

namespace EvoControl.UserInterface.Views
{
    public partial class HardwareTestView : UserControl
    {
        public HardwareTestView()
        {
            InitializeComponent();
        }
    }
}
