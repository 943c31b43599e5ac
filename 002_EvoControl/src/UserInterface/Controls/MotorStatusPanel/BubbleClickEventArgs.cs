/*
 * Carries event data for a bubble click: a step position, a target motor and an Absolute flag, all
 * fixed at construction in read-only fields.
 */
using System;

namespace EvoControl.UserInterface.Controls.MotorStatusPanel
{
    public class BubbleClickEventArgs : EventArgs
    {
        public readonly int StepPosition;
        public readonly Olfactometer.Motors.MotorType TargetMotor;
        public readonly bool Absolute;

        public BubbleClickEventArgs(int stepPosition, Olfactometer.Motors.MotorType targetMotor, bool absolute)
        {
            StepPosition = stepPosition;
            TargetMotor = targetMotor;
            Absolute = absolute;
        }
    }
}
