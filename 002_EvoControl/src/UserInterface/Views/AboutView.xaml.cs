/*
 * Code-behind of a WPF view whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace EvoControl.UserInterface.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
