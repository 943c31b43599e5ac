/*
 * Configures the triangle bag threshold method: one cup, the triangle bag options and the 3bag
 * calibration set that KoreaES09301Method also uses, with a TriangularBagScript. Its presentation
 * time is stored in presentation_tfc, shared with the ASTM and Korean methods.
 * ReconfigureForDevice changes only OverrideCupCount, setting it to 2 on the EvoC444SV and to null
 * elsewhere.
 */
using System.Collections.Generic;
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels;
using Olfactometer.Base;
using Olfactometer.Data;
using EvoControl.Properties;

namespace EvoControl.Measurement.Standards.Methods
{
    public class TriangleBagMethod : MethodConfigBase
    {
        public TriangleBagMethod(MeasurementKey measurementKey)
            : base(measurementKey)
        {
            IsThresholdEstimator = true;
            IsForcedChoiceVariant = true;
            ShowTriangleBagMethodOptions = true;
            CupCount = 1;
            // The triangle bag ladder (10, 30, 100, ...) is its own calibration set.
            SpecialCalibrationName = "3bag";
            // Assigning this writes the value straight back to presentation_tfc through
            // UpdatePresentationTime.
            PresentationTime = Properties.Settings.Default.presentation_tfc;
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            return new TriangularBagScript(session, device, analysis);
        }

        protected override void UpdatePresentationTime()
        {
            Properties.Settings.Default.presentation_tfc = PresentationTime;
        }

        /// <summary>
        /// These three variants pass HasDeviceSupport's variant test, together with the base
        /// class's Evolution variants.
        /// </summary>
        protected override List<DeviceVariant> SupportedDevices { get; set; } = new List<DeviceVariant>
        {
            DeviceVariant.EvoC02,
            DeviceVariant.Evo02,
            DeviceVariant.EvoC01,
        };

        public override void ReconfigureForDevice(DeviceVariant deviceVariant)
        {
            if (deviceVariant == DeviceVariant.EvoC444SV)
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
