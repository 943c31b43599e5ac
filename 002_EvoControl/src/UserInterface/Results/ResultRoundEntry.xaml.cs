/*
 * User control whose constructor only builds the element tree defined in its XAML.
 */
using System.Windows.Controls;

namespace EvoControl.UserInterface.Results
{
    public partial class ResultRoundEntry : UserControl
    {
        public ResultRoundEntry()
        {
            InitializeComponent();
        }
    }
}
