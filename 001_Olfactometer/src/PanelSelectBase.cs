/*
 * Keeps a list of panel-to-motor mappings and drives a stepper motor to the position for a seat's
 * sample or reference. Moves are only commanded through PanelMotor; PanelIndex is not set when a
 * move is requested but when the motor reports a Success status. At that point the reported step
 * is matched against each mapping's MotorPosition, and PanelIndexChanged fires with the new and
 * old mappings.
 */
namespace Olfactometer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using log4net;

    public abstract class PanelSelectBase
    {
        protected static readonly ILog Logger = LogManager.GetLogger(typeof(PanelSelectBase).Name);

        protected readonly List<PanelMotorMapping> PanelMotorMappings = new List<PanelMotorMapping>();

        protected readonly IStepperMotor PanelMotor;

        private readonly Random _rng = new Random();

        /// <summary>
        /// Position in PanelMotorMappings of the mapping last confirmed by motor feedback; it
        /// starts at 0, so AdjustExternal needs a non-empty list.
        /// </summary>
        private int PanelIndex;

        protected PanelSelectBase(IStepperMotor panelMotor)
        {
            this.PanelMotor = panelMotor;
            // Status values other than Success leave the index unchanged.
            this.PanelMotor.MotorStatusChanged += (sender, e) =>
                {
                    if (e.Status == MotorStatus.Success)
                    {
                        AdjustExternal(e.Step);
                    }
                };
        }

        public event EventHandler<PanelIndexChangedEventArgs> PanelIndexChanged;

        public abstract void Setup(DeviceRecord deviceRecord);

        protected virtual void OnPanelIndexChanged(PanelIndexChangedEventArgs e)
        {
            PanelIndexChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Picks uniformly among valid mappings only; the upper bound of Next is exclusive, so idx
        /// stays within 0..Count-1.
        /// </summary>
        public PanelMotorMapping GetRandomMapping()
        {
            var validMappings =
                PanelMotorMappings.Where(pmp => pmp.Valid)
                                  .ToList();
            int idx = _rng.Next(0, validMappings.Count);
            return validMappings[idx];
        }

        /// <summary>
        /// A seat matches either the main sample seat or one of the further sample seats; the first
        /// valid mapping in list order wins.
        /// </summary>
        public PanelMotorMapping GetMappingForSeat(int seat)
        {
            return PanelMotorMappings.FirstOrDefault(
                pmp => pmp.Valid && (pmp.SampleAtSeat == seat || (pmp.FurtherSampleSeats?.Contains(seat) ?? false)));
        }

        public PanelMotorMapping MoveTo(int seat, bool moveReference = false)
        {
            if (PanelMotorMappings == null)
            {
                Logger.Warn("PanelMotorMapping is null!");
                return null;
            }

            var sample = PanelMotorMappings.FirstOrDefault(
                pmp => pmp.Valid && (pmp.SampleAtSeat == seat || (pmp.FurtherSampleSeats?.Contains(seat) ?? false)));

            var reference = PanelMotorMappings.FirstOrDefault(
                pmp => pmp.Valid && (pmp.ReferenceAtSeat == seat || (pmp.FurtherReferenceSeats?.Contains(seat) ?? false)));

            var selectedMapping = moveReference ? reference : sample;

            // With no match the motor is not moved and null is returned.
            if (selectedMapping == null)
            {
                Logger.Error($"no panel select mapping for seat {seat}");
            }
            else
            {
                // Only commands the motor; PanelIndex changes later, when the motor reports
                // Success for this position.
                this.PanelMotor.MoveTo(selectedMapping.MotorPosition);
            }

            return selectedMapping;
        }

        public PanelMotorMapping MoveRandom()
        {
            // Draws from all mappings, valid or not, then moves by seat, so the returned mapping
            // is the first valid one for that sample seat and can differ from the drawn entry.
            var random = _rng.Next(0, PanelMotorMappings.Count);
            return MoveTo(PanelMotorMappings[random].SampleAtSeat);
        }

        public PanelMotorMapping PeekNext(MovementDirection dir)
        {
            // Steps one place around the list without moving the motor and without checking
            // validity. C# % can return a negative value, which is corrected below: going backward
            // from index 0 with 4 mappings gives (0 - 1) % 4 = -1, plus 4 gives 3; going forward
            // from 3 gives 4 % 4 = 0.
            var movement = dir == MovementDirection.Forward ? 1 : -1;
            var nextIndex = (PanelIndex + movement) % PanelMotorMappings.Count;

            if (nextIndex < 0)
            {
                nextIndex += PanelMotorMappings.Count;
            }


            return PanelMotorMappings[nextIndex];
        }

        public PanelMotorMapping MoveReferenceTo(int seat)
        {
            return MoveTo(seat, true);
        }

        public PanelMotorMapping MoveBy(MovementDirection dir)
        {
            // The motor receives the whole list and the current index and chooses the next mapping
            // itself.
            return this.PanelMotor.MoveNext(dir, PanelMotorMappings, PanelIndex);
        }

        protected void AdjustExternal(int step)
        {
            var oldMapping = PanelMotorMappings[PanelIndex];
            var newMapping = PanelMotorMappings.FirstOrDefault(m => m.MotorPosition == step);

            if (newMapping == null)
            {
                Logger.Warn($"no unique matching panel mapping for motor pos {step}");
                // Listeners still get an event, with a fresh mapping that carries only the
                // reported position, and PanelIndex keeps its old value.
                OnPanelIndexChanged(
                    new PanelIndexChangedEventArgs(
                        new PanelMotorMapping { MotorPosition = step },
                        oldMapping));
                return;
            }

            PanelIndex = PanelMotorMappings.IndexOf(newMapping);
            if (PanelIndex == -1)
            {
                Logger.Error($"Invalid panel index requested {newMapping}");
            }

            Logger.Info($"Adjusting panel index due to motor feedback {newMapping}");

            OnPanelIndexChanged(new PanelIndexChangedEventArgs(newMapping, oldMapping));
        }
    }

    public class PanelIndexChangedEventArgs : EventArgs
    {
        public PanelMotorMapping NewPanelIndex { get; private set; }

        public PanelMotorMapping OldPanelIndex { get; private set; }

        public PanelIndexChangedEventArgs(PanelMotorMapping newMapping, PanelMotorMapping oldMapping)
        {
            NewPanelIndex = newMapping;
            OldPanelIndex = oldMapping;
        }
    }
}
