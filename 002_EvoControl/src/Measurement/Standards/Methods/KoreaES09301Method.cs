/*
 * Configures the Korean ES 09301 forced-choice threshold method: one cup, no blanks phase, the
 * paused-method options and the 3bag calibration set, with a KoreaES09301 script.
 */
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;
using EvoControl.Properties;

namespace EvoControl.Measurement.Standards.Methods
{
    public class KoreaES09301Method : MethodConfigBase
    {
        public KoreaES09301Method(MeasurementKey measurementKey) : base(measurementKey)
        {
            CupCount = 1;
            IsEN13725Method = false;
            IsForcedChoiceVariant = true;
            ShowPausedMethodOptions = true;
            PresentationTime = Properties.Settings.Default.presentation_tfc;
            // HasDeviceSupport rejects panel ports below version 5. With no SupportedDevices
            // override, only the base class's Evolution variants pass the variant test.
            MinimalPanelPortVersion = 5;
            UsesBlanks = false;
            SpecialCalibrationName = "3bag";
            IsThresholdEstimator = true;
        }

        protected override void UpdatePresentationTime()
        {
            Properties.Settings.Default.presentation_tfc = PresentationTime;
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            // This script takes analysis before device, unlike the scripts of the other methods.
            return new KoreaES09301(session, analysis, device);
        }
    }
}
