using System.Windows.Controls;

namespace EvoControl.UserInterface.Controls.TopView
{
    /// <summary>
    /// The device seen from above: its seats with their panelists and breathing canvases.
    /// </summary>
    public partial class DeviceTopView : UserControl
    {
        public DeviceTopView()
        {
            InitializeComponent();
        }
    }
}
