using System;
using EvoControl.Measurement;
using Olfactometer;

namespace EvoControl.UserInterface.Controls
{
    public interface IDeviceOpSubPanel
    {
        /// <summary>
        /// Reports whether PreparePanel has already been applied to this panel.
        /// </summary>
        bool IsPrepared { get; }

        /// <summary>
        /// Bereitet das Panel zur Anzeige vor, kennt jetzt das gerät und die session
        /// </summary>
        void PreparePanel(Olfactometer.Device olfactometer, SessionData session);

        /// <summary>
        /// Raised by the panel toward its host; the host decides how to respond.
        /// </summary>
        event EventHandler PanelCloseRequested;
        event EventHandler<LaunchScriptEventArgs> LaunchScript;
    }
}
