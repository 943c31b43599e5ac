/*
 * Configures the yes/no threshold method: one cup, a blanks phase and the VDI option, with a
 * YesNoMeasurement script. It is the only method here that reads and writes the presentation_yn
 * setting. ReconfigureForDevice sets OverrideCupCount to 2 on the EvoC444SV and clears it
 * otherwise, leaving CupCount at 1.
 */
using System.Collections.Generic;
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.Measurement.Standards.Methods
{
    public class YesNoMethod : MethodConfigBase
    {
        public YesNoMethod(MeasurementKey measurementKey)
            : base(measurementKey)
        {
            // This is not a forced-choice variant, so IsForcedChoiceVariant stays at its base
            // default of false.
            IsThresholdEstimator = true;
            IsEN13725Method = true;
            UsesBlanks = true;
            ShowVDIOptions = true;
            CupCount = 1;
            PresentationTime = Properties.Settings.Default.presentation_yn;
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            return new YesNoMeasurement(session, device, analysis);
        }

        protected override void UpdatePresentationTime()
        {
            Properties.Settings.Default.presentation_yn = PresentationTime;
        }
        protected override List<DeviceVariant> SupportedDevices { get; set; } = new List<DeviceVariant>
        {
            DeviceVariant.EvoC02,
            DeviceVariant.Evo02,
            DeviceVariant.EvoC01,
        };

        /// <summary>
        /// Only the override changes here, so HasDeviceSupport still needs just a single mask.
        /// </summary>
        public override void ReconfigureForDevice(DeviceVariant deviceVariant)
        {
            if(deviceVariant == DeviceVariant.EvoC444SV)
            {
                OverrideCupCount = 2;
            }
            else
            {
                OverrideCupCount = null;
            }
        }
    }
}
