/*
 * Configures the dual forced-choice hedonic threshold method. On an EvoC444SV,
 * ReconfigureForDevice lowers CupCount to 1 and sets OverrideCupCount to 2, and
 * CreateScriptInstance runs an ASTM script in place of DualForcedChoice. Any other variant gets
 * two cups and a DualForcedChoice script, and both scripts receive ScriptKey.
 */
using System.Collections.Generic;
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.Measurement.Standards.Methods
{
    public class DFCHedonicMethod : MethodConfigBase
    {
        public DFCHedonicMethod(MeasurementKey measurementKey)
            : base(measurementKey)
        {
            IsThresholdEstimator = true;
            IsForcedChoiceVariant = true;
            IsEN13725Method = true;
            ShowDefaultDFCOptions = true;
            CupCount = 2;
            PresentationTime = Properties.Settings.Default.presentation_dfc;
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            // This reads the device's own variant at call time, independently of the variant
            // ReconfigureForDevice last received.
            if(device.MetaData.Variant == DeviceVariant.EvoC444SV)
            {
                return new ASTM(session, device, analysis, ScriptKey);
            }
            return new DualForcedChoice(session, device, analysis, ScriptKey);
        }

        protected override void UpdatePresentationTime()
        {
            Properties.Settings.Default.presentation_dfc = PresentationTime;
        }
        protected override List<DeviceVariant> SupportedDevices { get; set; } = new List<DeviceVariant>
        {
            DeviceVariant.EvoC02,
            DeviceVariant.Evo02,
            DeviceVariant.EvoC01,
        };

        /// <summary>
        /// HasDeviceSupport compares MaskCount with CupCount, so a one-mask device passes that
        /// check only after this method has run for the EvoC444SV.
        /// </summary>
        public override void ReconfigureForDevice(DeviceVariant deviceVariant)
        {
            if (deviceVariant == DeviceVariant.EvoC444SV)
            {
                OverrideCupCount = 2;
                CupCount = 1;
            }
            else
            {
                CupCount = 2;
                OverrideCupCount = null;
            }
        }
    }
}
