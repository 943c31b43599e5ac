/*
 * ItemsControl subclass whose constructor only loads the markup declared in its XAML.
 */
using System.Windows.Controls;

namespace EvoControl.UserInterface.Results
{
    public partial class RoundITEList : ItemsControl
    {
        public RoundITEList()
        {
            InitializeComponent();
        }
    }
}
