/*
 * User control whose constructor only loads the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace EvoControl.UserInterface.Controls
{
    public partial class MeasurementView : UserControl
    {
        public MeasurementView()
        {
            InitializeComponent();
        }
    }
}
