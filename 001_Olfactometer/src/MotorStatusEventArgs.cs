/*
 * Read-only event data giving a motor's type, step and status; PanelSelectBase matches the Step of
 * a Success status against its mapping motor positions.
 */
namespace Olfactometer
{
    using System;

    public class MotorStatusEventArgs : EventArgs
    {
        public readonly MotorType Type;
        public readonly int Step;
        public readonly MotorStatus Status;

        public MotorStatusEventArgs(MotorType type, int step, MotorStatus status)
        {
            Type = type;
            Step = step;
            Status = status;
        }
    }
}
