/*
 * Holds one device's configuration as a record that Json.NET reads and writes. It covers the
 * address, serial, motor descriptors, outputs, dilution settings, and panel and mask counts.
 * PanelCount, Serial, MaskCount and Type raise PropertyChanged when set, so bound views refresh.
 * The other properties are plain auto-properties and raise nothing. Variant turns the free-text
 * Type string into a DeviceVariant by comparing it, ignoring case, with the four type constants.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Olfactometer
{
    public class DeviceRecord : INotifyPropertyChanged
    {
        /// <summary>
        /// These four strings are the only values Variant recognises. The comparison ignores case,
        /// so "to8 evolution" still maps to EvoEight.
        /// </summary>
        public const string EvolutionTypeString = @"Evolution";
        public const string TO8EvolutionTypeString = @"TO8 Evolution";
        public const string TO9EvolutionTypeString = @"TO9 Evolution";
        public const string EvolutionEightSeatTypeString = @"Evolution 8-Seat";

        public string Address { get; set; }
        public EvoJsonMotorDescriptor Dilution1 { get; set; }
        public EvoJsonMotorDescriptor Dilution2 { get; set; }
        public EvoJsonMotorDescriptor PanelStepper { get; set; }
        public int StageDelay { get; set; }
        public string Stage29Valve { get; set; }

        public int PWMBlank { get; set; }

        /// <summary>
        /// A record created without these values starts with 6 panels and, via _maskCount below, 2
        /// masks.
        /// </summary>
        private int _panelCount = 6;

        public int PanelCount
        {
            get => _panelCount;
            set
            {
                _panelCount = value;
                RaisePropertyChanged(nameof(PanelCount));
            }
        }

        private string _serial = string.Empty;

        public string Serial
        {
            get => _serial;
            set
            {
                _serial = value;
                RaisePropertyChanged(nameof(Serial));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public List<Output> Outputs { get; set; } = new List<Output>();
        public List<DilutionSetting> Dilutions { get; set; } = new List<DilutionSetting>();

        private int _maskCount = 2;

        public int MaskCount
        {
            get => _maskCount;
            set
            {
                _maskCount = value;
                RaisePropertyChanged(nameof(MaskCount));
            }
        }

        /// <summary>
        /// The default is the plain Evolution string, so a new record reports
        /// DeviceVariant.Evolution until Type is assigned.
        /// </summary>
        private string _type = EvolutionTypeString;

        public string Type
        {
            get => _type;
            set
            {
                _type = value;
                RaisePropertyChanged(nameof(Type));
            }
        }

        /// <summary>
        /// Recomputed from _type on every read. Null, or a string that matches none of the four
        /// constants, gives Unknown. For example, "TO9 EVOLUTION" gives EvoNine.
        /// </summary>
        public DeviceVariant Variant
        {
            get
            {
                if (_type == null)
                    return DeviceVariant.Unknown;
                if (_type.Equals(EvolutionTypeString, StringComparison.InvariantCultureIgnoreCase))
                    return DeviceVariant.Evolution;
                if (_type.Equals(TO8EvolutionTypeString, StringComparison.InvariantCultureIgnoreCase))
                    return DeviceVariant.EvoEight;
                if (_type.Equals(EvolutionEightSeatTypeString, StringComparison.InvariantCultureIgnoreCase))
                    return DeviceVariant.EvolutionEightSeat;
                if (_type.Equals(TO9EvolutionTypeString, StringComparison.InvariantCultureIgnoreCase))
                    return DeviceVariant.EvoNine;
                return DeviceVariant.Unknown;
            }
        }

        /// <summary>
        /// With Populate, Json.NET sets 2 when the JSON lacks this member. A record built in code
        /// without deserializing keeps the int default of 0.
        /// </summary>
        [DefaultValue(2)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public int PanelPortVersion { get; set; }

        public bool SafeShutdownEnabled { get; set; }

        /// <summary>
        /// For example, Type "Evolution", Serial "S1" and Address "A" give "Evolution (S1, A)".
        /// </summary>
        public override string ToString()
        {
            return $"{Type} ({Serial}, {Address})";
        }
    }
}
