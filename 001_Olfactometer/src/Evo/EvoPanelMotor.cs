using System;
using System.Collections.Generic;
using Olfactometer.Base;
using Olfactometer.Motors;

namespace Olfactometer.Evo
{
    /// <summary>
    /// Stepper motor interface for the panel select implementation
    /// </summary>
    public class EvoPanelMotor : EvoMotorBase
    {
        /// <summary>
        /// Invert Flow for this actor
        /// </summary>
        public override bool InvertFlow => false;

        /// <summary>
        /// Called when the motor has passed it's zero encoder-steps position.
        /// It forces an encoder recalibration for this motors. We do this since
        /// the panel motors are actually free to rotate virtually endlessly
        /// </summary>
        protected override void ResetZero()
        {
            // The software image is zeroed first, then the board gets the matching commands in the
            // order listed below.
            PositionMicroSteps = PositionSteps = 0;

            // set encoder mode
            var encMode = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_AXIS_PARAMETER,
                Type = 138, // encoder re-calibration mode
                MotorOrBank = WiredTo,
                Value = 2   // encoder BISS mode, but only if not homing...
            };

            var setPos = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_AXIS_PARAMETER,
                Type = 1, // ACTUAL_POSITION
                MotorOrBank = WiredTo,
                Value = 0   // set actual position to zeror
            };

            var setTgt = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_AXIS_PARAMETER,
                Type = 0, // TARGET_POSITION
                MotorOrBank = WiredTo,
                Value = 0   // set target position to zero
            };

            var recalibrate = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_AXIS_PARAMETER,
                Type = 138, // encoder re-calibration mode
                MotorOrBank = WiredTo,
                Value = 0,   // result of re-calibration - could give a hint whether this is supported...
            };

            // The order matters: encoder mode, then actual and target position are set to 0, then
            // recalibration. All go through the command queue in this order.
            OnCommandEvent(new CommandEventArgs(encMode));
            OnCommandEvent(new CommandEventArgs(setPos));
            OnCommandEvent(new CommandEventArgs(setTgt));
            OnCommandEvent(new CommandEventArgs(recalibrate));
        }

        /// <summary>
        /// Explicit move panel to next/prev position tailored to this type of Panel-Evolution...
        /// </summary>
        /// <param name="dir">direction either foreward or backward</param>
        /// <param name="mappings">the panel mappings description</param>
        /// <param name="panelIndex">the panel index we're currently in</param>
        /// <returns>motor panel mapping of the panel moved to</returns>
        public override PanelMotorMapping MoveNext(MovementDirection dir, IList<PanelMotorMapping> mappings, int panelIndex)
        {
            // this is what we need to do for this class - perform a relative move to the closest, even if negative (endless) seat position
            var step = dir == MovementDirection.Clockwise ? 1 : -1;
            // Wraps the next index around the list, so going back from 0 gives Count-1; an empty
            // list would throw DivideByZeroException.
            var nextPos = (panelIndex + step) % mappings.Count;
            if (nextPos < 0)
            {
                nextPos += mappings.Count;
            }

            Logger.Debug($"Panel Select relative from {panelIndex} to {nextPos} by {step}");

            var curSteps = PositionSteps;
            var mapping = mappings[nextPos];
            var tgtPosition = mapping.MotorPosition;
            // After a negative turn the target segment is shifted by one full turn so that both
            // values are on the same side of zero.
            if (curSteps < 0) // we're beyond one roundtrip...
            {
                tgtPosition -= Segments;
            }

            var isForward = step > 0;
            var numMoveSteps = Math.Abs(curSteps - tgtPosition);
            // When the target equals the current step, none of the branches apply and the move is
            // 0.
            int relMoveSteps = 0;
            if (isForward && tgtPosition > curSteps)
            {
                relMoveSteps = numMoveSteps;
            }
            else if (isForward && tgtPosition < curSteps)
            {
                // Forward to a lower segment goes the long way round. When Segments is 6, moving
                // from 4 to 1 is a move of 3.
                relMoveSteps = (Segments - numMoveSteps);
            }
            else if (!isForward && tgtPosition < curSteps)
            {
                relMoveSteps = -numMoveSteps;
            }
            else if (!isForward && tgtPosition > curSteps)
            {
                relMoveSteps = -(Segments - numMoveSteps);
            }

            // The move is sent as an absolute position from the current step plus the offset. The
            // result can leave 0 to Segments-1, which suits a panel that can keep turning.
            var qMicroSteps = MicroFromStep(PositionSteps + relMoveSteps);
            EnqueueNewTarget(qMicroSteps);

            return mapping; //return mapping and wait for move complete event...
        }

    }
}
