using System;
using System.Linq;
using Olfactometer.Motors;
using System.Diagnostics;
using EvoControl.Properties;

namespace EvoControl.Measurement.Scripting.Flushing
{
    /// <summary>
    /// This script serves as a template for running a flushing operation.
    /// </summary>
    public class FlushingScript : DeviceScript {

		private int CurrentDilutionStep;
        /// <summary>
        /// Null means the flush runs until it is stopped from outside and no progress is reported.
        /// </summary>
        private long? _totalFlushingTime = null;
        private int _waitTime = 1000;

        /// <summary>
        /// Sets the desired method of flushing. 
        /// </summary>
        public FlushMethod Method { get; set; }

        /// <summary>
        /// Setting for total flushing time. If not specified, flushing will continue until halted externally
        /// </summary>
        public long? TotalFlushingTime { 
            get{
                return _totalFlushingTime;
            }
            set{
                // The assert only applies in debug builds; a release build accepts any value,
                // including null.
                System.Diagnostics.Debug.Assert(value > 0);
                _totalFlushingTime = value;
            }
        }

        /// <summary>
        /// How long to actually wait between each flushing step when automated. Useful for long running flushing processes:
        /// e.g. moving the panel every 5 minutes for about 8 hours
        /// </summary>
        public int WaitingTime { 
            get { return _waitTime;}
            set {
                // Values below 500 ms are raised to 500, so the panel is never stepped faster than
                // twice a second.
                _waitTime = Math.Max(500, value);
            }
        }

        /// <summary>
        /// Available methods of flushing. The first entry is default
        /// </summary>
        public static FlushMethodDescriptor[] AvailableMethods = new FlushMethodDescriptor[]{
            new FlushMethodDescriptor(){   
                // The first entry is the default and is the only method that needs no detached
                // sample bottles.
                DetachedSampleRequired = false,
                Name = Resources.QuickFlushName,  
                Description = Resources.QuickFlushDetails,
                MethodKey = FlushMethod.SmallFlush
            },
            new FlushMethodDescriptor(){  
                DetachedSampleRequired = true,
                Name = Resources.MediumFlushName,
                Description = Resources.MediumFlushDetails,
                MethodKey = FlushMethod.MediumFlush
            }, 
            new FlushMethodDescriptor(){
                DetachedSampleRequired = true,
                Name = Resources.BackFlushName, 
                Description = Resources.BackFlushDetails, 
                MethodKey = FlushMethod.BigFlush
            }
        };

        /// <summary>
        /// Two-cup methods blow through the extra valve too; it opens and closes with the main valve.
        /// </summary>
        public bool NeedsExtraValve { get; set; }

        protected int ExtraValve { get; set; }
        protected int FlushValve { get; set; }
        protected int MainValve { get; set; }

        /// <summary>
        /// Automatic method for flushing the olfactometer. 
        /// </summary>
        protected override bool TaskMethod() {
            Logger.Information("FlushScript launching...");
            this.OnEvoMessageEvent(Resources.FlushingIndicator);

            // Fetch I/O
            //
            Olfactometer.Outputs.GetOutputByName("FlushValve", out var flushValve);
            Olfactometer.Outputs.GetOutputByName("MainValve", out var mainValve);
            Olfactometer.Outputs.GetOutputByName("ExtraValve", out var extraValve);
            (FlushValve, MainValve, ExtraValve) = (flushValve, mainValve, extraValve);

            // Ini
            //
            Pause(500);
            // Valves and dilution are set up between short pauses so the hardware can settle
            // before the stepping loop starts.
            BeginFlush();
            Pause(500);

            // Calculate progress by time delta in milliseconds
            //
            Stopwatch elapsed = new Stopwatch();
            elapsed.Start();
            if (TotalFlushingTime != null)
                OnProgress(100);

            // With a total flushing time the loop ends once it has passed; without one the script
            // ends only when it is cancelled. Either way CleanUpContinuation runs next.
            while (TotalFlushingTime == null || elapsed.ElapsedMilliseconds < TotalFlushingTime) {
                // Do work
                //
                this.Pause(WaitingTime);        // changes device status to paused. This should likely not be fired with high frequency
                this.FlushingStep();

                // Report progress
                //
                if (TotalFlushingTime != null) {
                    // Progress counts down from 100 to 0. For example, 30 s elapsed of a 120 s total
                    // reports 75.
                    OnProgress(Math.Max(0, 100 - (int)((elapsed.ElapsedMilliseconds / (double)TotalFlushingTime) * 100)));      // hidden floating point math
                }
            }

            return true;
        }

        /// <summary>
        /// What happens when you do a hard cancel/abort/pause from the gui. This shuts everything off and makes things safe.
        /// </summary>
        protected override bool CleanUpContinuation() {
            Logger.Information("FlushScript: Running cleanup.");
            // The pauses on either side of EndFlush give the hardware settle time during cleanup
            // as well.
            Pause(350, true);
            EndFlush();
            Pause(350, true);
            return true;
        }

        /// <summary>
        /// Common setup tasks for all flushing methods
        /// </summary>
        private void BeginFlush() {

            // Set up valves, dilutions etc.
            //
            if (Method == FlushMethod.SmallFlush)       {
                // Ventilate directly with blank air by going to blank dilution and cutting air input

                Olfactometer.DilutionSystem.SetToBlank();

            } else if (Method == FlushMethod.MediumFlush)  {
                // Ventilate directly from a dilution source by going to the lowest dilution

                var lowestDil = Olfactometer.DilutionSystem.Dilutions
                    .Where(dils => !dils.IsBlank)
                    .OrderByDescending(dils => dils.ID)
                    .FirstOrDefault();

                // If every dilution is blank, no dilution is set, the error is logged, and the
                // flush goes on with the current dilution.
                if (lowestDil != null) {
                    Olfactometer.DilutionSystem.SetDilution(lowestDil);
                } else {
                    Logger.Error("failed to determine the lowest dilution for medium flushing method.");
                }
            } else if (Method == FlushMethod.BigFlush) {        
                // Alternate between blank and dilutions until you get down to the lowest dilution
                //

                Olfactometer.DilutionSystem.SetToBlank();
                CurrentDilutionStep = 0;
            }

            // run general setup
            //
            Olfactometer.PanelSelect.MoveTo(0);
            // Small and medium flush blow through the main valve; the back flush uses the flush
            // valve with the main valve closed.
            if (Method == FlushMethod.SmallFlush || Method == FlushMethod.MediumFlush)  {
                Olfactometer.Outputs.SetOutput(MainValve, true);
                if (NeedsExtraValve)
                    Olfactometer.Outputs.SetOutput(ExtraValve, true);
                Olfactometer.Outputs.SetOutput(FlushValve, false);
            } else {
                Olfactometer.Outputs.SetOutput(MainValve, false);
                Olfactometer.Outputs.SetOutput(FlushValve, true);
            }
        }

        /// <summary>
        /// General cleanup and shutoff operations
        /// </summary>
        private void EndFlush() {
            // Run general cleanup
            //
            Olfactometer.Outputs.SetOutput(MainValve, false);
            Olfactometer.Outputs.SetOutput(FlushValve, false);
            Olfactometer.Outputs.SetOutput(ExtraValve, false);

            // Cleanup returns the panel to position 0 and the dilution to blank, which is the same
            // start state BeginFlush uses.
            Olfactometer.PanelSelect.MoveTo(0);
            Olfactometer.DilutionSystem.SetToBlank();
        }

        /// <summary>
        /// In each flushing cycle we need to reposition the panel. Actual logic depends on the method chosen
        /// </summary>
        private void FlushingStep() {
            if (Method == FlushMethod.MediumFlush || Method == FlushMethod.SmallFlush) {
                
                // Ensure we are always moving away from the initial position and i dont have to fix it manually
                //
                Olfactometer.PanelSelect.MoveBy(MovementDirection.Clockwise);

            } else if (Method == FlushMethod.BigFlush) {
                
                // Wraps through every dilution, blanks included, starting from index 1 after
                // BeginFlush. This throws if the dilution list is empty.
                CurrentDilutionStep = (CurrentDilutionStep + 1) % Olfactometer.DilutionSystem.Dilutions.Count;

                // Ensure that dilution gets changed before actual output starts.
                //
                Olfactometer.DilutionSystem.SetDilution(Olfactometer.DilutionSystem.Dilutions[CurrentDilutionStep]);
            }

        }
    }
}
