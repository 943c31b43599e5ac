/*
 * User control whose constructor only loads the layout declared in its XAML file.
 */
using System.Windows.Controls;

namespace EvoControl.UserInterface.Controls.TopView
{
    public partial class BreathCanvas : UserControl
    {
        public BreathCanvas()
        {
            InitializeComponent();
        }
    }
}
