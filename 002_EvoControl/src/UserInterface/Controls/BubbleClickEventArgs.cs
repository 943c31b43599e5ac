/*
 * Event data for a clicked motor bubble: its step position, the motor it targets and the
 * positioning mode to use.
 */
using System;

namespace EvoControl.UserInterface.Controls
{
    public class BubbleClickEventArgs : EventArgs
    {
        public readonly int StepPosition;
        public readonly Olfactometer.Motors.MotorType TargetMotor;
        /// <summary>
        /// MotorControl sets this to false when Shift is held during the click, which asks for
        /// relative positioning.
        /// </summary>
        public readonly bool Absolute;

        public BubbleClickEventArgs(int stepPosition, Olfactometer.Motors.MotorType targetMotor, bool absolute)
        {
            StepPosition = stepPosition;
            TargetMotor = targetMotor;
            Absolute = absolute;
        }
    }
}
