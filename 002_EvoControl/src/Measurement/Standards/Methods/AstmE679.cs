/*
 * Configures the ASTM E679 threshold method with one cup and TFC options, and creates an ASTME679
 * script for each session. Its presentation time is stored in the presentation_tfc setting, which
 * the AstmMethod, KoreaES09301Method and TriangleBagMethod constructors also read.
 */
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;
using EvoControl.Properties;

namespace EvoControl.Measurement.Standards.Methods
{
    public class AstmE679 : MethodConfigBase
    {
        public AstmE679(MeasurementKey measurementKey)
            : base(measurementKey)
        {
            IsThresholdEstimator = true;
            PresentationTime = Properties.Settings.Default.presentation_tfc;
            CupCount = 1;
            ShowTFCOptions = true;
            // HasDeviceSupport rejects any device whose panel port version is below 4.
            MinimalPanelPortVersion = 4;
            IsEN13725Method = true;
        }

        protected override void UpdatePresentationTime()
        {
            Properties.Settings.Default.presentation_tfc = PresentationTime;
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            return new ASTME679(session, device:device, analysis:analysis);
        }
    }
}
