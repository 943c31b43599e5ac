/*
 * Runs a timed thermal desorption cycle in two equal halves: heating with the main valve kept
 * closed, then flushing with the heater off while the flush valve is open and the dilution system
 * steps through its dilutions each second. CombinedRunTime is in milliseconds, and the remaining
 * time is counted down one second per loop pass. Report turns the remaining time into a falling
 * percentage and a phase message. CleanUpContinuation switches the same three outputs off.
 */
namespace EvoControl.Measurement.Scripting.Flushing
{
    public class ThermalDesorptionScript : DeviceScript
    {
        #region Properties

        public int CombinedRunTime { get; set; }

        private string PhaseText { get; set; }

        #endregion Properties

        #region Methods

        protected override bool TaskMethod()
        {

            _ = Olfactometer.Outputs.GetOutputByName("MainValve", out int mainValve);
            _ = Olfactometer.Outputs.GetOutputByName("Heating", out int heating);
            _ = Olfactometer.Outputs.GetOutputByName("FlushValve", out int flushValve);

            // A negative output index means the named output could not be resolved;
            // CombinedRunTime must not be negative either.
            if (heating < 0 || flushValve < 0 || CombinedRunTime < 0 || mainValve < 0)
            {
                throw new ArgumentException("required Power outputs not present or invalid time parameter.");
            }

            Olfactometer.Outputs.SetOutput(mainValve, false);
            OnProgress(100);
            PhaseText = Properties.Resources.HeatingPhase;

            // ts holds the remaining time and total stays fixed, so Report's percentage falls from
            // 100 toward 0 over both phases.
            var ts = TimeSpan.FromMilliseconds(CombinedRunTime);
            var total = TimeSpan.FromMilliseconds(CombinedRunTime);
            // Heating runs for the first half. For CombinedRunTime 10000, heatingUntil is 5 s, so
            // the loop passes at ts 9, 8, 7, 6 and 5 s and the flushing loop takes the other five
            // seconds.
            var heatingUntil = TimeSpan.FromMilliseconds(CombinedRunTime / 2d);
            Olfactometer.Outputs.SetOutput(heating, true);
            var second = TimeSpan.FromSeconds(1);

            var state = 0;
            // This is a do-while, so it runs at least one one-second pass even when heatingUntil
            // has already been reached.
            do
            {
                ts = ts.Subtract(second);

                Report(ts, total);

                Pause(second);

                // state alternates 1, 0, 1, 0, so the main valve is switched off again on every
                // second pass.
                state = (state + 1) % 2;
                if (state == 0)
                {
                    Olfactometer.Outputs.SetOutput(mainValve, false);
                }
            } while (ts > heatingUntil);

            Olfactometer.Outputs.SetOutput(heating, false);
            Olfactometer.Outputs.SetOutput(flushValve, true);
            Olfactometer.DilutionSystem.SetToBlank(true);

            var dilutionIndex = 0;
            PhaseText = Properties.Resources.FlushingPhase;

            do
            {
                ts = ts.Subtract(second);
                Report(ts, total);
                Pause(second);

                // The index starts at 0 and is incremented before use, so the first flushing
                // second sets dilution 1 and later seconds wrap around the list.
                dilutionIndex = (dilutionIndex + 1) % Olfactometer.DilutionSystem.Dilutions.Count;

                var dil = Olfactometer.DilutionSystem.Dilutions[dilutionIndex];
                // A dilution whose ID is 29 is skipped and left unset for that second.
                if (dil.ID != 29)
                {
                    Olfactometer.DilutionSystem.SetDilution(dil, true);
                }
            } while (ts > TimeSpan.Zero);

            Pause(second);
            Olfactometer.Outputs.SetOutput(flushValve, false);
            Olfactometer.PanelSelect.MoveTo(0);

            Olfactometer.DilutionSystem.SetToBlank(true);
            Pause(second);

            return true;
        }

        protected override bool CleanUpContinuation()
        {

            // Output indices are not checked here, so cleanup switches off whatever indices the
            // lookups return.
            _ = Olfactometer.Outputs.GetOutputByName("MainValve", out int mainValve);
            _ = Olfactometer.Outputs.GetOutputByName("Heating", out int heating);
            _ = Olfactometer.Outputs.GetOutputByName("FlushValve", out int flushValve);

            Olfactometer.Outputs.SetOutput(mainValve, false);
            Olfactometer.Outputs.SetOutput(heating, false);
            Olfactometer.Outputs.SetOutput(flushValve, false);

            return true;
        }

        private void Report(TimeSpan ts, TimeSpan total)
        {
            int percent = (int)((ts.TotalSeconds / total.TotalSeconds) * 100);
            OnEvoMessageEvent($"{PhaseText} {ts}");
            OnProgress(percent);
        }

        #endregion Methods
    }
}
