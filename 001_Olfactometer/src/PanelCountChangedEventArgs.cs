/*
 * Event data pairing a new and an old panel count, both fixed by the constructor, whose first
 * argument is the new count.
 */
using System;

namespace Olfactometer
{
    public class PanelCountChangedEventArgs : EventArgs
    {
        public PanelCountChangedEventArgs(int newPanelCount, int oldPanelCount)
        {
            NewPanelCount = newPanelCount;
            OldPanelCount = oldPanelCount;
        }

        public int NewPanelCount { get; private set; }
        public int OldPanelCount { get; private set; }
    }
}
