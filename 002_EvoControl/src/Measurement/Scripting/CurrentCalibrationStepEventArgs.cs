/*
 * Event data carrying a calibration step number as a settable integer.
 */
using System;

namespace EvoControl.Measurement.Scripting
{
    public class CurrentCalibrationStepEventArgs : EventArgs
    {
        public int CurrentStep { get; set; }
    }
}
