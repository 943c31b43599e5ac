/*
 * Configures the low-flow paused forced-choice method, which runs PausedForcedChoice with false as
 * its flag, where PausedForcedChoiceMethod passes true. It needs two masks for HasDeviceSupport,
 * yet it carries an OverrideCupCount of 1 and is not marked as an EN 13725 method.
 */
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.Measurement.Standards.Methods
{
    public class PausedForcedChoiceLowFlowMethod : MethodConfigBase
    {
        public PausedForcedChoiceLowFlowMethod(MeasurementKey measurementKey) : base(measurementKey)
        {
            IsThresholdEstimator = true;
            IsForcedChoiceVariant = true;
            // Reads and writes presentation_dfc, which is shared with the other forced-choice
            // methods.
            PresentationTime = EvoControl.Properties.Settings.Default.presentation_dfc;
            CupCount = 2;
            OverrideCupCount = 1;
            IsEN13725Method = false;
            ShowPausedMethodOptions = true;
        }

        protected override void UpdatePresentationTime()
        {
            EvoControl.Properties.Settings.Default.presentation_dfc = PresentationTime;
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            return new PausedForcedChoice(session, device,  false, analysis);
        }
    }
}
