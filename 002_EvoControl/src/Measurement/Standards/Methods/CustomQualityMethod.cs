/*
 * Configures the custom quality method, whose scale bounds, half-step flag and identify flags are
 * stored in application settings. PreSessionChecks validates those settings before a run.
 * GetExtraOptions exports them as a string dictionary, and ParseExtraOptions reads such a
 * dictionary from JSON and writes it back into the same settings under the same five keys. The
 * script is a CustomQuality instance, and on the EvoC444SV OverrideCupCount is set to 2.
 */
using System;
using System.Collections.Generic;
using EvoControl.Measurement.Scripting;
using EvoControl.Properties;
using EvoControl.ViewModels;
using Newtonsoft.Json;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.Measurement.Standards.Methods
{
    public class CustomQualityMethod : MethodConfigBase
    {
        public CustomQualityMethod(MeasurementKey measurementKey)
            : base(measurementKey)
        {
            ShowCustomQualityOptions = true;
            UsesBlanks = true;
            CupCount = 1;
            PresentationTime = Properties.Settings.Default.presentation_custom_quality;
        }

        public override MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis)
        {
            return new CustomQuality(session, device, analysis);
        }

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

        /// <summary>
        /// Returns an error message, or null when the scale can run. The point count grows with the
        /// span, doubles with half steps, and gains one when the scale crosses zero; a count above
        /// 11 is rejected. Example: -5 to 5 gives 10, plus 1 for crossing zero, making 11, which
        /// passes; with half steps it is 20 plus 1, making 21, which fails. A scale of -5 to 0
        /// gains nothing, because the end must be above zero.
        /// </summary>
        public override string PreSessionChecks()
        {
            // An empty or reversed scale, such as 5 to 5, is refused before any counting.
            if (EvoControl.Properties.Settings.Default.custom_quality_scale_start >= EvoControl.Properties.Settings.Default.custom_quality_scale_end)
            {
                return EvoControl.Properties.Resources.InvalidCustomQualityScale;
            }

            int intervals = Math.Abs(EvoControl.Properties.Settings.Default.custom_quality_scale_end - EvoControl.Properties.Settings.Default.custom_quality_scale_start);

            if (EvoControl.Properties.Settings.Default.custom_quality_halfsteps)
            {
                intervals *= 2;
            }

            if (EvoControl.Properties.Settings.Default.custom_quality_scale_start < 0 && EvoControl.Properties.Settings.Default.custom_quality_scale_end > 0)
            {
                intervals += 1;
            }

            if (intervals > 11)
            {
                return Resources.CustomQualityScaleToBigMessage;
            }


            return null;
        }

        /// <summary>
        /// Values are produced with ToString, so booleans come out as True or False, which
        /// bool.Parse in ParseExtraOptions reads back.
        /// </summary>
        internal override Dictionary<string, string> GetExtraOptions()
        {
            return new Dictionary<string, string>
            {
                { "scaleStart", EvoControl.Properties.Settings.Default.custom_quality_scale_start.ToString() },
                { "scaleEnd", EvoControl.Properties.Settings.Default.custom_quality_scale_end.ToString() },
                { "halfSteps", EvoControl.Properties.Settings.Default.custom_quality_halfsteps.ToString() },
                { "identifyAsInt", EvoControl.Properties.Settings.Default.ident_custom_quality_intensity.ToString() },
                { "identifyAsHed", EvoControl.Properties.Settings.Default.ident_custom_quality_hedonic.ToString() },
            };
        }

        protected override void UpdatePresentationTime()
        {
            Properties.Settings.Default.presentation_custom_quality = PresentationTime;
        }

        /// <summary>
        /// A missing key or a value that fails to parse throws. Every value is parsed before any
        /// setting is assigned, so such a failure leaves all five settings unchanged.
        /// </summary>
        public override void ParseExtraOptions(string options)
        {
            var extra = JsonConvert.DeserializeObject<Dictionary<string, string>>(options);
            var scaleStart = int.Parse(extra["scaleStart"]);
            var scaleEnd = int.Parse(extra["scaleEnd"]);
            var halfSteps = bool.Parse(extra["halfSteps"]);
            var identIntensity = bool.Parse(extra["identifyAsInt"]);
            var identHedonic = bool.Parse(extra["identifyAsHed"]);

            EvoControl.Properties.Settings.Default.custom_quality_scale_start = scaleStart;
            EvoControl.Properties.Settings.Default.custom_quality_scale_end = scaleEnd;
            EvoControl.Properties.Settings.Default.custom_quality_halfsteps = halfSteps;
            EvoControl.Properties.Settings.Default.ident_custom_quality_intensity = identIntensity;
            EvoControl.Properties.Settings.Default.ident_custom_quality_hedonic = identHedonic;
        }
    }
}
