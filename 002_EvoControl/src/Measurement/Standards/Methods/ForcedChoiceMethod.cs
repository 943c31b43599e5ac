/*
 * Configures the plain forced-choice threshold method. It runs a DualForcedChoice script on two
 * cups, unless the device is an EvoC444SV or the dfc_single_mask setting is on; in either of those
 * cases it runs an ASTM script on one cup. Unlike the DFC hedonic and intensity methods, neither
 * script is given ScriptKey.
 */
using System;
using System.Collections.Generic;
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.Measurement.Standards.Methods
{
    public class ForcedChoiceMethod : MethodConfigBase
    {
        public ForcedChoiceMethod(MeasurementKey measurementKey)
            : base(measurementKey)
        {
            IsThresholdEstimator = true;
            IsForcedChoiceVariant = true;
            IsEN13725Method = true;
            CupCount = 2;
            PresentationTime = Properties.Settings.Default.presentation_dfc;
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            // This check reads dfc_single_mask on each call, whereas CupCount reflects a change to
            // that setting only after ReconfigureForDevice runs again.
            if (device.MetaData.Variant == DeviceVariant.EvoC444SV || EvoControl.Properties.Settings.Default.dfc_single_mask)
            {
                // The 444SV does not support the 'Dual' macro, as it only has 1 mask. Use Single instead
                return new ASTM(session, device, analysis);
            }
            return new DualForcedChoice(session, device, analysis);
        }
        protected override List<DeviceVariant> SupportedDevices { get; set; } = new List<DeviceVariant>
        {
            DeviceVariant.EvoC02,
            DeviceVariant.Evo02,
            DeviceVariant.EvoC01,
        };

        public override void ReconfigureForDevice(DeviceVariant deviceVariant)
        {
            // The EvoC444SV branch comes first, so only that branch sets OverrideCupCount to 2,
            // even when dfc_single_mask is also on.
            if(deviceVariant == DeviceVariant.EvoC444SV)
            {
                OverrideCupCount = 2;
                CupCount = 1;
            }
            else if(EvoControl.Properties.Settings.Default.dfc_single_mask)
                {
                CupCount = 1;
                OverrideCupCount = null;
            }
            else
            {
                CupCount = 2;
                OverrideCupCount = null;
            }
        }

        protected override void UpdatePresentationTime()
        {
            Properties.Settings.Default.presentation_dfc = PresentationTime;
        }
    }
}
