/*
 * Runs an endless hardware stress loop on the olfactometer. Each repetition switches output 0 on
 * and does three rounds; each round steps through every dilution while turning the panel selector
 * clockwise, then does a small flush on blank with ten more clockwise steps. A medium flush
 * follows, with ten counterclockwise steps at dilution 29. The repetition ends by returning to
 * blank, panel position 0 and output off. Phase text goes out through StatusUpdate, per-phase
 * percentages through OnProgress, and CleanUpContinuation applies the same idle state as the end
 * of a repetition.
 */
using Olfactometer.Motors;
using System;


namespace EvoControl.Measurement.Scripting.Flushing {
    public enum FlushMethod {
        SmallFlush,
        MediumFlush,
        BigFlush
    }
}

namespace EvoControl.Measurement.Scripting {


    public class StressTest : DeviceScript {
        public event EventHandler<StressTestProgressUpdate> StatusUpdate;

        /// <summary>
        /// The handlers are read once, so one removed on another thread meanwhile does no harm.
        /// </summary>
        protected void OnStatusUpdate(StressTestProgressUpdate e) {
            StatusUpdate?.Invoke(this, e);
        }


        /// <summary>
        /// The loop has no break or return, so this method can only be left by an exception from
        /// something it calls.
        /// </summary>
        protected override bool TaskMethod() {
            Logger.Information("Starting stress test procedure...");

            var i = 0;
            // Read once; dilutions added or removed while the test runs are not seen.
            var numDilutions = Olfactometer.DilutionSystem.Dilutions.Count;

            while (true) {
                i++;
                Olfactometer.Outputs.SetOutput(0, true);

                // there are 3 rounds per repetition
                for (var round = 0; round < 3; round++) {
                    OnStatusUpdate(new StressTestProgressUpdate {
                        ProgressString = $"Measurement: {i}, Round: {round+1}",
                        StatusString = "Measurement"
                    });

                    // Progress restarts at 0 for every phase, so each bar covers one phase, not
                    // the whole test.
                    OnProgress(0);
                    Pause(1000);

                    for (var ii = 0; ii < numDilutions; ii++) {
                        Olfactometer.DilutionSystem.SetDilution(Olfactometer.DilutionSystem.Dilutions[ii]);
                        Olfactometer.PanelSelect.MoveBy(MovementDirection.Clockwise);
                        Pause(1500);
                        // With 4 dilutions, step ii=0 gives (1/4)*100 = 25 and the last gives 100;
                        // with none the loop never runs, so there is no division by zero.
                        var percent = (int)(((double)(ii + 1)/numDilutions)*100);
                        OnProgress(percent);
                    }

                    // small flush
                    OnStatusUpdate(new StressTestProgressUpdate {
                        ProgressString = $"Measurement: {i}",
                        StatusString = "Small flush",
                    });
                    OnProgress(0);

                    Olfactometer.DilutionSystem.SetToBlank();

                    for (var ii = 0; ii < 10; ii++) {
                        Pause(1000);
                        Olfactometer.PanelSelect.MoveBy(MovementDirection.Clockwise);
                        // Ten steps report 10, 20, … 100.
                        OnProgress((ii + 1)*10);
                    }
                }             
                
                // medium flush
                Pause(1000);
                Olfactometer.DilutionSystem.SetDilution(29);

                OnStatusUpdate(new StressTestProgressUpdate {
                    ProgressString = $"Measurement: {i}",
                    StatusString = "Medium flush"
                });
                OnProgress(0);


                for (var ii = 0; ii < 10; ii++) {
                    Pause(1000);
                    Olfactometer.PanelSelect.MoveBy(MovementDirection.Counterclockwise);
                    OnProgress((ii + 1)*10);
                }

                Pause(1000);

                OnStatusUpdate(new StressTestProgressUpdate {
                    ProgressString = $"Measurement: {i}",
                    StatusString = "small break..."
                });


                // Same idle state as CleanUpContinuation, applied after every repetition.
                Olfactometer.DilutionSystem.SetToBlank();
                Olfactometer.PanelSelect.MoveTo(0);
                Olfactometer.Outputs.SetOutput(0, false);

                Pause(5000);
                Logger.Information("Finished measurement {Measurement}", i);
            }
        }


        protected override bool CleanUpContinuation() {
            Logger.Information("cleanup for stress test...");

            Olfactometer.DilutionSystem.SetToBlank();
            Olfactometer.PanelSelect.MoveTo(0);
            Olfactometer.Outputs.SetOutput(0, false);
            // Cleanup reports success without checking the hardware calls.
            return true;
        }
    }
}
