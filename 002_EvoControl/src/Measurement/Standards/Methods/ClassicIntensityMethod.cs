/*
 * Configures the classic intensity method the same way as ClassicHedonicMethod: one cup, blanks
 * and the simple quality slider. It also creates a HedonicIntensity script, which receives this
 * instance's ScriptKey.
 */
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.Measurement.Standards.Methods
{
    public class ClassicIntensityMethod : MethodConfigBase
    {
        public ClassicIntensityMethod(MeasurementKey measurementKey)
            : base(measurementKey)
        {
            CupCount = 1;
            // This reads the presentation_quality value that ClassicHedonicMethod also writes,
            // then writes it back through UpdatePresentationTime.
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
