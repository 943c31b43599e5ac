/*
 * Describes a measurement method chosen by ScriptKey, with presentation time and cup count as
 * plain settings. The category flags, display name, equality and hash code all derive only from
 * ScriptKey. Two configs with the same key but different counts therefore compare equal and share
 * a hash code.
 */
using Olfactometer.Properties;

namespace Olfactometer.Data
{
    public class MethodConfig
    {
        public override string ToString()
        {
            return KeyToString(ScriptKey);
        }

        /// <summary>
        /// True for the two plain forced-choice keys and the two combined DFC keys, while YesNo and
        /// the quality-only keys are excluded.
        /// </summary>
        public bool IsForcedChoiceVariant { get { return ScriptKey == MeasurementKey.DFCIntensity || ScriptKey == MeasurementKey.DFCHedonic || ScriptKey == MeasurementKey.DualForcedChoice || ScriptKey == MeasurementKey.TFC; } }

        /// <summary>
        /// Maps seven keys to localized resource names; every other key, including Unknown, falls
        /// to the default and yields a question mark.
        /// </summary>
        public static string KeyToString(MeasurementKey key)
        {
            switch (key)
            {
                case MeasurementKey.DualForcedChoice:
                    return Resources.DualForcedChoiceMethodName;
                case MeasurementKey.YesNo:
                    return Resources.YesNoMethodName;
                case MeasurementKey.Intensity:
                    return Resources.IntensityMethodName;
                case MeasurementKey.HedonicTone:
                    return Resources.HedonicsMethodName;
                case MeasurementKey.TFC:
                    return Resources.TFCMethodName;
                case MeasurementKey.DFCHedonic:
                    return Resources.ForcedChoiceHedonicMethodName;
                case MeasurementKey.DFCIntensity:
                    return Resources.ForcedChoiceIntensityMethodName;
                default:
                    return "?";
            }
        }
        public bool IsThresholdEstimator { get { return ScriptKey == MeasurementKey.YesNo || ScriptKey == MeasurementKey.DualForcedChoice || ScriptKey == MeasurementKey.TFC || ScriptKey == MeasurementKey.DFCHedonic || ScriptKey == MeasurementKey.DFCIntensity; } }
        public bool HasQualityMethodOptions { get { return ScriptKey == MeasurementKey.HedonicTone || ScriptKey == MeasurementKey.Intensity; } }
        public bool IsCombinedQuality { get { return ScriptKey == MeasurementKey.DFCHedonic || ScriptKey == MeasurementKey.DFCIntensity; } }
        /// <summary>
        /// Unlike IsThresholdEstimator, this leaves out TFC but includes the other four threshold
        /// keys.
        /// </summary>
        public bool IsEN13725Method { get { return ScriptKey == MeasurementKey.YesNo || ScriptKey == MeasurementKey.DualForcedChoice || ScriptKey == MeasurementKey.DFCHedonic || ScriptKey == MeasurementKey.DFCIntensity; } }
        public bool IsTFC { get { return ScriptKey == MeasurementKey.TFC; } }
        public int DefaultPresentationTime { get; set; }
        public int CupCount { get; set; }
        public MeasurementKey ScriptKey { get; set; }

        /// <summary>
        /// Casting the key keeps hashing consistent with Equals, which also compares only
        /// ScriptKey; for example, TFC hashes to 5.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)ScriptKey;
        }

        public override bool Equals(object obj)
        {
            // A null or non-MethodConfig argument fails the cast, so the method returns false.
            MethodConfig mc = obj as MethodConfig;
            if (mc != null)
                return mc.ScriptKey == ScriptKey;
            return false;
        }
    }
}
