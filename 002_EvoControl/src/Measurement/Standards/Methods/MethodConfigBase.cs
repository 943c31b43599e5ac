using System.Collections.Generic;
using System.Linq;
using EvoControl.Measurement.Scripting;
using EvoControl.Properties;
using EvoControl.ViewModels;
using Newtonsoft.Json;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.Measurement.Standards.Methods
{
    /// <summary>
    /// Base configuration for a test method: its cup needs, device support, UI option flags, and a
    /// presentation time that is written back to settings.
    /// </summary>
    public abstract class MethodConfigBase
    {
        protected MethodConfigBase(MeasurementKey key)
        {
            ScriptKey = key;
        }

        /// <summary>
        /// Is this a forced choice variant which uses 'NB' for nothing breathed wrong?
        /// </summary>
        public bool IsForcedChoiceVariant { get; protected set; } = false;

        /// <summary>
        /// Is this a threshold estimator (forced choice or otherwise) which requires input from the user? Should
        /// we display the threshold estimator estimated thresholds when finished?
        /// </summary>
        public bool IsThresholdEstimator { get; protected set; } = false;

        /// <summary>
        /// Name of any custom calibration file which must be used with this method.
        /// Can be set to null to always use default file
        /// </summary>
        public string SpecialCalibrationName { get; set; } = null;

        /// <summary>
        /// Backing field, so the setter can save to settings on every assignment.
        /// </summary>
        private int _presentationTime;

        /// <summary>
        /// How long is the smell presented for
        /// </summary>
        public int PresentationTime
        {
            get
            {
                return _presentationTime;
            }
            // Every assignment, including the one in a constructor, saves the value to the
            // subclass's setting.
            set
            {
                _presentationTime = value;
                UpdatePresentationTime();
            }
        }
        /// <summary>
        /// Called per device so a subclass can change CupCount or OverrideCupCount; it does nothing
        /// by default.
        /// </summary>
        public virtual void ReconfigureForDevice(DeviceVariant deviceVariant) { }
        protected abstract void UpdatePresentationTime();
        /// <summary>
        /// Is this an EN 13725 method, uses Mask # spinners
        /// </summary>
        public bool IsEN13725Method { get; protected set; } = false;

        /// <summary>
        /// Identity of the method: Equals and GetHashCode use only this key.
        /// </summary>
        public MeasurementKey ScriptKey { get; }

        /// <summary>
        /// The minimum MaskCount a device needs in HasDeviceSupport; it is 0 unless a subclass sets
        /// it.
        /// </summary>
        public int CupCount { get; protected set; } = 0;

        /// <summary>
        /// How many masks/cups is needed by this method by default
        /// </summary>
        public int? OverrideCupCount { get; protected set; } = null;

        /// <summary>
        /// Only for methods that have I * H options, typically just the ASTM fox that currently
        /// </summary>
        public bool ShowCombinedDFCOptions { get; protected set; }

        /// <summary>
        /// Show the custom quality section in the methods selection
        /// </summary>
        public bool ShowCustomQualityOptions { get; protected set; }

        /// <summary>
        /// Show the simple quality slider (For [Hedonics/Intesity classic methods)
        /// </summary>
        public bool ShowSimpleQualityOptions { get; protected set; }

        /// <summary>
        /// Show the options for the TFC (Threhold finding chamber, ASTM E679)
        /// </summary>
        public bool ShowTFCOptions { get; protected set; }

        /// <summary>
        /// Show the option for the List/Triangular bag method
        /// </summary>
        public bool ShowTriangleBagMethodOptions { get; protected set; }

        /// <summary>
        /// Show the default for dfc hedonic/intensity
        /// </summary>
        public bool ShowDefaultDFCOptions { get; protected set; }

        /// <summary>
        /// Does this method have an establish baseline (blanks) phase?
        /// </summary>
        public bool UsesBlanks { get; protected set; } = false;

        /// <summary>
        /// Option for the YN method to display the VDI message at the end or not.
        /// </summary>
        public bool ShowVDIOptions { get; protected set; } = false;

        public bool ShowPausedMethodOptions { get; protected set; } = false;

        /// <summary>
        /// Consistent with Equals: two configs with the same key are equal and hash the same.
        /// </summary>
        public override int GetHashCode() => (int)ScriptKey;

        public override bool Equals(object obj) => obj is MethodConfigBase other && other.ScriptKey == ScriptKey;

        public abstract MeasurementScriptBase CreateScriptInstance(SessionViewModel session, Device device, AnalysisViewModel analysis);

        /// <summary>
        /// Returns a string if any checks occur before a session is able to be run
        /// </summary>
        /// <returns></returns>
        public virtual string PreSessionChecks()
        {
            // Null means the session may start; a subclass returns an error message to block it.
            return null;
        }

        /// <summary>
        /// Devices with an older panel port than this are rejected by HasDeviceSupport.
        /// </summary>
        protected int MinimalPanelPortVersion { get; set; } = Device.DEVICE_PANELPORT_ORIGINAL;

        /// <summary>
        /// Empty by default, so a subclass that does not fill it supports no device at all.
        /// </summary>
        protected virtual List<DeviceVariant> SupportedDevices { get; set; } = new List<DeviceVariant> { };

        /// <summary>
        /// All three conditions must hold: enough masks, a new enough panel port and a listed
        /// variant. The lists name the program's variants, which DeviceRecord.Variant never
        /// yields; the library's Evolution variants (the only ones ConfigureEvo accepts) count as
        /// listed for every method, as the library's MethodConfig offered its methods on each.
        /// </summary>
        public bool HasDeviceSupport(DeviceRecord deviceRecord)
        {
            if (deviceRecord.MaskCount < CupCount)
            {
                return false;
            }

            if (deviceRecord.PanelPortVersion < MinimalPanelPortVersion)
            {
                return false;
            }

            if (!SupportedDevices.Contains(deviceRecord.Variant) && deviceRecord.Variant is not (DeviceVariant.Evolution
                    or DeviceVariant.EvoEight or DeviceVariant.EvoNine or DeviceVariant.EvolutionEightSeat))
            {
                return false; 
            }

            return true;
        }

        public override string ToString()
        {
            return KeyToString(ScriptKey);
        }

        /// <summary>
        /// Display name for a key; unknown keys show "?" rather than throwing.
        /// </summary>
        internal static string KeyToString(MeasurementKey key)
        {
            switch (key)
            {
                case MeasurementKey.DualForcedChoice: return Resources.DualForcedChoiceMethodName;
                case MeasurementKey.YesNo: return Resources.YesNoMethodName;
                case MeasurementKey.Intensity: return Resources.IntensityMethodName;
                case MeasurementKey.HedonicTone: return Resources.HedonicsMethodName;
                case MeasurementKey.TFC: return Resources.TFCMethodName;
                case MeasurementKey.Astme679: return Resources.AstmE679;
                case MeasurementKey.DFCHedonic: return Resources.ForcedChoiceHedonicMethodName;
                case MeasurementKey.DFCIntensity: return Resources.ForcedChoiceIntensityMethodName;
                case MeasurementKey.CustomQuality: return Resources.CustomQualityMethodName;
                case MeasurementKey.PausedForcedChoice: return Resources.PausedForcedChoiceMethodName;
                case MeasurementKey.PausedForcedChoiceLowFlow: return Resources.PausedForcedChoiceLowFlowMethodName;
                case MeasurementKey.TriangleBag: return Resources.TriangleBagMethod;
                case MeasurementKey.Es09301: return Resources.KoreaES09301;
                default: return "?";
            }
        }

        /// <summary>
        /// Null means the method has no extra options to save; the keys must match what
        /// ParseExtraOptions reads.
        /// </summary>
        internal virtual Dictionary<string, string> GetExtraOptions()
        {
            return null;
        }

        /// <summary>
        /// Does nothing by default; a subclass restores its settings from the JSON written by
        /// GetExtraOptions.
        /// </summary>
        public virtual void ParseExtraOptions(string options)
        {
        }
    }
}
