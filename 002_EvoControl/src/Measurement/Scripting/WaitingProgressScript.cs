/*
 * Counts Total milliseconds down in Interval steps, reporting the remaining share as a falling
 * percentage and ending at 0.
 */
namespace EvoControl.Measurement.Scripting
{
    public class WaitingProgressScript : DeviceScript
    {
        #region Properties

        public int Interval { get; set; } = 50;

        public required int Total { get; init; }

        #endregion Properties

        #region Methods

        protected override bool TaskMethod()
        {
            // For Total 200 and Interval 50, progress goes 100, 75, 50, 25, then 0 after the loop.
            for (int timeLeft = Total; timeLeft > 0; timeLeft -= Interval)
            {
                int percent = (int)(((double)timeLeft / Total) * 100);

                OnProgress(percent);

                Pause(Interval);
            }

            OnProgress(0);

            return true;
        }

        #endregion Methods
    }
}
