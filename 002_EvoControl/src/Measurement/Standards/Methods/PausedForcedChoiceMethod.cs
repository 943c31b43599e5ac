/*
 * Configures the paused forced-choice threshold method as an EN 13725 method on two cups, running
 * PausedForcedChoice with true as its flag.
 */
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;


namespace EvoControl.Measurement.Standards.Methods
{
    public class PausedForcedChoiceMethod : MethodConfigBase
    {
        public PausedForcedChoiceMethod(MeasurementKey measurementKey) : base(measurementKey)
        {
            IsThresholdEstimator = true;
            IsForcedChoiceVariant = true;
            PresentationTime = EvoControl.Properties.Settings.Default.presentation_dfc;
            // With no ReconfigureForDevice override, this count holds on every device, so
            // HasDeviceSupport needs at least two masks. The empty base SupportedDevices list
            // leaves only the Evolution variants.
            CupCount = 2;
            IsEN13725Method = true;
            ShowPausedMethodOptions = true;
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            return new PausedForcedChoice(session, device,  true, analysis);
        }

        protected override void UpdatePresentationTime()
        {
            EvoControl.Properties.Settings.Default.presentation_dfc = PresentationTime;
        }
    }
}
