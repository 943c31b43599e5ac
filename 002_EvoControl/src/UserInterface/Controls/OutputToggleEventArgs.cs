/*
 * Event data for toggling an output, holding its wired number and its name.
 */
using System;

namespace EvoControl.UserInterface.Controls
{
    public class OutputToggleEventArgs : EventArgs
    {
        public readonly int Wired;
        public readonly String Name;

        public OutputToggleEventArgs(int wired, String name)
        {
            Wired = wired;
            Name = name;
        }
    }
}
