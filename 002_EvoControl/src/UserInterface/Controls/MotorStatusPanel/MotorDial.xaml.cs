/*
 * Code-behind of a WPF user control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace EvoControl.UserInterface.Controls.MotorStatusPanel
{
    public partial class MotorDial : UserControl
    {
        public MotorDial()
        {
            InitializeComponent();
        }
    }
}
