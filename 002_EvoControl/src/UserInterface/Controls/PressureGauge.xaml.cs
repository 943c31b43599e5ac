/*
 * User control whose constructor only loads the markup defined in XAML.
 */
using System.Windows.Controls;

namespace EvoControl.UserInterface.Controls
{
    public partial class PressureGauge : UserControl
    {
        public PressureGauge()
        {
            InitializeComponent();
        }
    }
}
