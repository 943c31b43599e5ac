using System;
using System.Collections.Generic;
using System.Linq;

using System.Timers;
using log4net;
using Olfactometer.Base;
using Olfactometer.Motors;

namespace Olfactometer.Evo
{
    /// <summary>
    /// Motor description for the Evolution device
    /// </summary>
    public class EvoMotorBase : MotorBase, IStepperMotor
    {
        protected new static readonly ILog Logger = LogManager.GetLogger(typeof(EvoMotorBase));

        /// <summary>
        /// Last distance from target!
        /// </summary>
        private int _lastDistance;

        /// <summary>
        /// Tolerance in microsteps when comparing encoder and board positions
        /// </summary>
        public const int EncoderTolerance = 200;

        /// <summary>
        /// machine steps from segment-to-segment have to modfiy for the DirectionInvert of the physical PM
        /// </summary>
        public virtual bool InvertFlow => true;

        /// <summary>
        /// Timer for poll position function. Since newer firmware does not have position reached flag, the host
        /// polls the motion parameter from the controller and compares it with target positions
        /// </summary>
        private Timer _timer = new Timer {AutoReset = false, Interval = 200};

        /// <summary>
        /// Default constructor to set up position query timer
        /// </summary>
        public EvoMotorBase()
        {
            // The timer does not repeat; each poll is started again by HandleQueue or by a reply
            // that shows progress.
            _timer.Elapsed += StatusQuery;
        }

        /// <summary>
        /// the mapping that translates steps in hardware to sensor-signals
        /// </summary>
        public List<int> StepMap { get; set; }

        /// <summary>
        /// Flag whether to enable encoder on the motor
        /// </summary>
        public bool EnableEncoder { get; set; }

        /// <summary>
        /// Event we use to publish device state events to the little observers
        /// </summary>
        public event EventHandler<DeviceStateEventArgs> DeviceState;

        /// <summary>
        /// called when there are state events
        /// </summary>
        /// <param name="e">state event</param>
        protected void OnDeviceErrorEvent(DeviceStateEventArgs e)
        {
            DeviceState?.Invoke(this, e);
        }

        /// <summary>
        /// Move Motor to relative position. This sort of movement is meant to used from panel movement code.
        /// </summary>
        /// <param name="moveToStep">relative panel step</param>
        public void MoveToRelative(int moveToStep)
        {

            // Only targets from 0 to Segments-1 are accepted; any other value returns without a
            // log entry.
            if (moveToStep < 0 || moveToStep >= Segments)
            {
                return;
            }

            /* variables that live during the day here:
               invert flow: whether the motor is counting the other blow direction.
               PositionStep: current position referenced to a zero position, may be negative, divide by Segments to get the resp. mod - small positive Position!
               moveToStep: target position as passed in, relative to zero
               calculate distance of requested modulo position from Positon Segments. 
               May be larger then Segments
            */

            // A move still in the queue is made before this one, so the way is reckoned from its
            // target rather than from where the motor stands now.
            int fromMicroSteps, fromSteps;
            lock (Lock)
            {
                (fromMicroSteps, fromSteps) = TargetQueue.Count > 0
                    ? (TargetQueue.Last().TargetMicro, StepFromPosition(TargetQueue.Last().TargetMicro))
                    : (PositionMicroSteps, PositionSteps);
            }

            // check if we're better off going CCW
            var step = (InvertFlow ? -moveToStep : moveToStep) - (fromSteps % Segments);
            // The opposite way round the circle: when step is -3 and Segments is 6, this is +3;
            // when step is 2, it is -4.
            int distSteps;
            if (step < 0)
            {
                distSteps = (Segments - Math.Abs(step)); // positive value, since we'll be handling this as a targetposition delta...
            }
            else
            {
                distSteps = step - Segments; // negative value, since we'll be passing this on as a target-delata...
            }

            // go shorter distance
            int distMicroSteps; 
            // On a tie the opposite direction wins; when step is 3 and Segments is 6, distSteps is
            // -3 and is chosen.
            if (Math.Abs(step) < Math.Abs(distSteps))
            {
                distMicroSteps = MicroFromStep(step);
            }
            else
            {
                distMicroSteps = MicroFromStep(distSteps);
            }

            // The absolute microstep target is used only to detect arrival; the device receives
            // the relative offset.
            var finalMoveMicroSteps = fromMicroSteps + distMicroSteps;

            // Passing queueTarget makes this a relative move, type 1.
            EnqueueNewTarget(distMicroSteps, finalMoveMicroSteps);
        }

        /// <summary>
        /// Move motor to absolute segment position
        /// </summary>
        /// <param name="moveToStep">absolute step</param>
        public override void MoveTo(int moveToStep)
        {
            if (moveToStep >= 0 && moveToStep < Segments)
            {
                var qMicroSteps = MicroFromStep(moveToStep);
                if (InvertFlow)
                {
                    qMicroSteps = -qMicroSteps;
                }

                // No queueTarget is given, so the command value is also the queue target and the
                // device gets an absolute move, type 0.
                EnqueueNewTarget(qMicroSteps);
            }
            else
            {
                Logger.Warn($"Unknown step {moveToStep} for {Name}");
            }
        }

        /// <summary>
        /// Enqueue a microsteps target value, introduced as a helper to reduce code duplication
        /// </summary>
        /// <param name="commandTarget">a value in microsteps</param>
        /// <param name="queueTarget">a target value in microsteps used for queue calculations</param>
        protected void EnqueueNewTarget(int commandTarget, int? queueTarget = null)
        {

            // Type 0 is an absolute move, 1 a relative one; the device value and the arrival
            // target differ only for relative moves.
            byte type = 0;
            if (queueTarget == null)
            {
                queueTarget = commandTarget;
            }
            else
            {
                type = 1;   // specify relative move type for the device...
            }

            // compose the command
            var moveTo = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.MOVE_TO_POSITION,
                Type = type,                        // zero for absolute, 1 for relative moves
                MotorOrBank = WiredTo,              // motor number on the device, in the device, motor numbers
                Value = commandTarget               // target micro-step number or relative offset
            };

            lock (Lock)
            {
                // motor queue new item
                var item = new MotorQueueItem
                {
                    TargetMicro = queueTarget.Value,
                    Command = moveTo
                };
                

                // enqueue a new command
                TargetQueue.Enqueue(item);
                Logger.Info($"{Name} new target {item}, motor queue size={TargetQueue.Count}, " +
                            $"current micro-target={CurrentTargetMicrosteps} last distance={_lastDistance}, step-target={PositionSteps}");

                // if we're not busy, we can handle it immediately
                if (TargetQueue.Count == 1)
                {
                    // Only the first target is sent here; later ones are sent when
                    // HandlePositionUpdate sees each target reached.
                    HandleQueue();
                }
            }


            // even though that make work on a _very_ sloow computer...make a note here...
            if (TargetQueue.Count > 5)
            {
                // The queue count is read outside the lock, so this warning is approximate.
                OnDeviceErrorEvent(new DeviceStateEventArgs
                    {
                        Severity = DeviceStateSeverity.Warning,
                        Message = "high motor queue fill rate, check network"
                    }
                );

            }


        }



        /// <summary>
        /// Handle a command from the head of the queue
        /// </summary>
        protected void HandleQueue()
        {
            // thread-lock note: called from two places - from enqueue events and the device feedback handler - it's safe to assume
            // that the Panelselect logic does not devise false enqueues, so there wont be any inconsistency in targetqueue in this
            // class when arriving here...

            // take the first request from the queue
            var item = TargetQueue.Peek();

            // gap in the move....this update may happen before the device queue empties...
            // to allieviate UI disorders, we just say this segment is done...

            var unitSteps = StepFromPosition(item.TargetMicro) % Segments;
            // The C# % operator keeps the sign of the dividend; adding Segments maps -1 to
            // Segments-1 so the UI gets 0 to Segments-1.
            if (unitSteps < 0)
            {
                unitSteps += Segments;
            }

            // Pending is reported before the command is sent, so the UI marks the segment at once.
            OnMotorStatusChanged(new MotorStatusEventArgs(Type, unitSteps, MotorStatus.Pending, PositionMicroSteps, EncoderPosition));

            // update current position
            CurrentTargetMicrosteps = item.TargetMicro;
            // remember this for move-progress polling function...
            _lastDistance = Math.Abs(CurrentTargetMicrosteps - PositionMicroSteps);

            // and send command

            OnCommandEvent(new CommandEventArgs(item.Command));
            // after having kicked a new target value off, we can already start the new timer, the polling function
            // takes care if there was something seriously wrong...
            _timer.Start();
 
        }

        /// <summary>
        /// Timer event poll the current motion parameter from the board
        /// </summary>
        /// <param name="sender">whose timer event this is</param>
        /// <param name="e">elapsed event args</param>
        private void StatusQuery(object sender, ElapsedEventArgs e)
        {
            // Axis parameter 1 holds the actual position; the reply goes to OnPositionQuery.
            var positionQuery = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.GET_AXIS_PARAMETER,
                Type = 1,
                MotorOrBank = WiredTo,
                Value = 0
            };

            // Send off command
            OnCommandEvent(new CommandEventArgs(positionQuery, this, OnPositionQuery));

        }

        /// <summary>
        /// A possibly different position message from the device...
        /// </summary>
        /// <param name="newPosition"></param>
        private void HandlePositionUpdate(int newPosition)
        {
            // Only an exact match counts as arrival; any remaining difference keeps the polling
            // going.
            if (newPosition == CurrentTargetMicrosteps)
            {
                lock (Lock)
                {
                    // we reached the target / optimal range here

                    _lastDistance = Math.Abs(newPosition - CurrentTargetMicrosteps);

                    // The reached item is removed before the next target is taken, so the head is
                    // always the move in progress.
                    TargetQueue.Dequeue();
                    
                    // the order we consider updates here is actually respected from inside the UI...

                    // update our image of the position we think we're in right now
                    PositionSteps = StepFromPosition(CurrentTargetMicrosteps);
                    // PositionSteps comes from the commanded target, PositionMicroSteps from the
                    // board's reply; here both are equal.
                    PositionMicroSteps = newPosition;

                    if (EnableEncoder)
                    {
                        var encoderQuery = new TMCLCommand
                        {
                            CommandID = TMCL_COMMAND.GET_AXIS_PARAMETER,
                            Type = 216,  // ENCODER_POSITION query in the homing encoder for TM-236
                            MotorOrBank = WiredTo,
                            Value = 0
                        };

                        // Send off command
                        OnCommandEvent(new CommandEventArgs(encoderQuery, this, OnEncoderQuery));
                    }


                    // reset the reference when a zero position is reached away from the origin
                    if (StepModulo == 0 && PositionSteps != 0)
                    {
                        // A virtual hook; it runs only when the motor ends on segment 0 while the
                        // step count is not 0, that is after a full turn.
                        ResetZero();
                    }

                    // are there more things to do? Bubbling up is the last thing to do...
                    if (TargetQueue.Count > 0)
                    {
                        HandleQueue();
                    }
                }

                // Success is reported outside the lock, with the segment this move ended on.
                OnMotorStatusChanged(new MotorStatusEventArgs(Type, StepModulo, MotorStatus.Success, PositionMicroSteps, EncoderPosition));
            }
            else
            {
                // still working, restart timer
                var delta = Math.Abs(newPosition - CurrentTargetMicrosteps);
                // A strictly smaller distance counts as progress; an equal one counts as stalled.
                if (delta < _lastDistance)
                {
                    _lastDistance = delta;
                    _timer.Start();
                }
                else
                {
                    // After a stall the timer is not started again and the item stays queued, so
                    // later targets for this motor wait until something else changes.
                    Logger.Warn($"{Name} no progress, target={CurrentTargetMicrosteps}, current/last distance={delta}" +
                                $"/{_lastDistance}, most recent board pos={newPosition}");

                    // no progress, stop here, send failed message
                    lock (Lock)
                    {
                        var angleInSteps = StepFromPosition(TargetQueue.Peek().TargetMicro) % Segments;
                        if (angleInSteps < 0)
                        {
                            angleInSteps += Segments;
                        }

                        OnMotorStatusChanged(new MotorStatusEventArgs(Type, angleInSteps, MotorStatus.Failed, newPosition, EncoderPosition));
                    }
                }
            }
 
        }

        /// <summary>
        /// eventual query to encoder registers
        /// </summary>
        /// <param name="e"></param>
        private void OnEncoderQuery(ActorFeedbackEventArgs e)
        {
            // sensors positive direction is reverse / left/ ccw
            var mechanicalSteps = -e.Reply.Value;   // note that the TMCL-TMCL doc is missing the sign here, it's inverted TMCL
            // The encoder counts in the opposite direction, so its value is negated into board
            // direction.
            EncoderPosition = mechanicalSteps;

            // note this sensor is mounted in a 3:1 gear and reports 1600 positions per round/resolution
            var sensorModMicroSteps = mechanicalSteps % Resolution;  // Modulo may be negative...
            // A negative remainder is wrapped into 0 to Resolution-1 only when the raw position is
            // at least EncoderTolerance; a small negative reading near zero stays negative.
            if (sensorModMicroSteps < 0 && Math.Abs(EncoderPosition) > EncoderTolerance)
            {
                sensorModMicroSteps += Resolution;
            }

            var posModMicroSteps = PositionMicroSteps % Resolution; // the microsteps registered on the TMCM...
            if (posModMicroSteps < 0)
            {
                posModMicroSteps += Resolution;
            }

            // compare absolute positions - if there is a significant delta, run recal...
            // new feature: expected to compare within a margin, so check this...
            var withinMargins = false; 
            // At board position 0, an encoder reading just below a full turn also counts as a
            // match. When Resolution is 1600, 1450 passes because |1450-1600| = 150 is less than
            // 200.
            if (posModMicroSteps == 0)
            {
                withinMargins = Math.Abs(sensorModMicroSteps) < EncoderTolerance || Math.Abs(sensorModMicroSteps - Resolution) < EncoderTolerance;
            }
            else
            {
                withinMargins = Math.Abs(sensorModMicroSteps - posModMicroSteps) < EncoderTolerance;
            }

            // Used only for the log line below.
            var posSteps = StepFromPosition(EncoderPosition) % Segments;
            if (posSteps < 0)
            {
                posSteps += Segments;
            }

            Logger.Info($"Encoder-check {Name}:{withinMargins}, PositionMicro = {PositionMicroSteps}, Pos={StepModulo}, EncPos={posSteps} " +
                        $"BoardModulo = {posModMicroSteps}, EncoderModulo={sensorModMicroSteps}, raw Encoder={EncoderPosition}");

            // immediately report a failure if we're out of tolerance
            if (!withinMargins)
            {
                // Only a fatal event is raised; the position image is left unchanged.
                OnDeviceErrorEvent(new DeviceStateEventArgs
                    {
                        Severity = DeviceStateSeverity.Fatal,
                        Message =  $"Position error {Name} {posModMicroSteps} <> {sensorModMicroSteps}"
                    }
                );

            }

        }

        /// <summary>
        /// Device feedback callback
        /// </summary>
        /// <param name="e"></param>
        private void OnPositionQuery(ActorFeedbackEventArgs e)
        {
            HandlePositionUpdate(e.Reply.Value);
        }

        /// <summary>
        /// Function to sync position with hardware
        /// </summary>
        public void SyncToHardware()
        {
            // Prepare command object
            var positionQuery = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.GET_AXIS_PARAMETER,
                Type = 1,
                MotorOrBank = WiredTo,
            };

            // Send off command
            OnCommandEvent(new CommandEventArgs(positionQuery, this, OnSyncBoardImage));

        }

        /// <summary>
        /// Helper function to update view from board-reply, late bind...
        /// </summary>
        /// <param name="e">Feedback object containing posiiton data</param>
        private void OnSyncBoardImage(ActorFeedbackEventArgs e)
        {
            UpdatePositionFromHardware(e.Reply.Value);
        }

        /// <summary>
        /// Update internal image and status display from hardware
        /// </summary>
        /// <param name="position">quarter microsteps hardware state</param>
        private void UpdatePositionFromHardware(int position)
        {
            // Update internal image
            PositionMicroSteps = position;
            // Unlike HandlePositionUpdate, the step count is reduced to 0 to Segments-1 here, so
            // any full turns in the board position are dropped.
            var steps = StepFromPosition(PositionMicroSteps) % Segments;
            if (steps < 0)
            {
                steps += Segments;
            }

            PositionSteps = steps;
            Logger.Info($"read position for {Name} from board, Steps/Micro = {PositionSteps}/{PositionMicroSteps}");
        }

        /// <summary>
        /// Function to reset positions (syringes) or reset panel position to over-due
        /// </summary>
        protected virtual void ResetZero() {}

        /// <summary>
        /// Only a panel motor walks through panel mappings; a dilution wheel has none.
        /// </summary>
        public virtual PanelMotorMapping MoveNext(MovementDirection dir, IList<PanelMotorMapping> mappings, int panelIndex) =>
            throw new NotSupportedException($"{Name} does not select panels");

    }
}
