/*
 * Configures the classic hedonic method: one cup, a blanks phase and the simple quality slider,
 * with a HedonicIntensity script. Its body matches ClassicIntensityMethod, so the ScriptKey handed
 * to HedonicIntensity is the only value that differs between the two.
 */
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.Measurement.Standards.Methods
{
    public class ClassicHedonicMethod : MethodConfigBase
    {
        public ClassicHedonicMethod(MeasurementKey measurementKey)
            : base(measurementKey)
        {
            CupCount = 1;
            // Both classic methods share presentation_quality, so a time set on one becomes the
            // starting value of the other when it is constructed.
            PresentationTime = Properties.Settings.Default.presentation_quality;
            ShowSimpleQualityOptions = true;
            UsesBlanks = true;
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            return new HedonicIntensity(session, device, ScriptKey, analysis);
        }

        protected override void UpdatePresentationTime()
        {
            Properties.Settings.Default.presentation_quality = PresentationTime;
        }
    }
}
