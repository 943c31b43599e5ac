/*
 * Configures the ASTM forced-choice threshold method with one cup and TFC options, and creates an
 * ASTM script for each session. ReconfigureForDevice adjusts OverrideCupCount for the EvoC444SV.
 * HasDeviceSupport accepts the three listed variants as well as the base class's Evolution
 * variants.
 */
using System.Collections.Generic;
using EvoControl.Measurement.Scripting;
using EvoControl.Properties;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.Measurement.Standards.Methods
{
    public class AstmMethod : MethodConfigBase
    {
        public AstmMethod(MeasurementKey measurementKey)
            : base(measurementKey)
        {
            IsThresholdEstimator = true;
            IsForcedChoiceVariant = true;
            ShowTFCOptions = true;
            CupCount = 1;
            // Assigning through the property runs UpdatePresentationTime, so the value read from
            // presentation_tfc is written straight back to it.
            PresentationTime = Properties.Settings.Default.presentation_tfc;
        }

        protected override List<DeviceVariant> SupportedDevices { get; set; } = new List<DeviceVariant>
        {
            DeviceVariant.EvoC02,
            DeviceVariant.Evo02,
            DeviceVariant.EvoC01,
        };

        public override void ReconfigureForDevice(DeviceVariant deviceVariant)
        {
            // Any other variant clears the override back to null, and CupCount stays at 1 either
            // way.
            if (deviceVariant == DeviceVariant.EvoC444SV)
            {
                OverrideCupCount = 2;
            }
            else
            {
                OverrideCupCount = null;
            }
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            return new ASTM(session, device, analysis);
        }

        protected override void UpdatePresentationTime()
        {
            Properties.Settings.Default.presentation_tfc = PresentationTime;
        }
    }
}
