/*
 * User control whose constructor only builds its XAML-declared element tree.
 */
using System.Windows.Controls;

namespace EvoControl.UserInterface.Controls
{
    public partial class OutputPanel : UserControl
    {
        public OutputPanel()
        {
            InitializeComponent();
        }
    }
}
