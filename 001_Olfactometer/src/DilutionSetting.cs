using System;
using System.Linq;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace Olfactometer
{
    /// <summary>
    /// Description of one dilution step for
    /// the olfactometer.
    /// </summary>
    public class DilutionSetting
    {
        /// <summary>
        /// MFC 1 setting for this dilution.
        /// </summary>
        public int M1 { get; set; }

        /// <summary>
        /// MFC 2 setting for this dilution.
        /// </summary>
        public int M2 { get; set; }

        /// <summary>
        /// An ID for this dilution setting.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Switch sequence for channel1
        /// </summary>
        public bool DelayFirstStage { get; set; }
        /// <summary>
        /// Switch sequence for channel2
        /// </summary>
        public bool DelaySecondStage { get; set; }

        /// <summary>
        /// An optional calculated scientific safe value for the dilution from 0.0 (0.0%) till 1.0 (100.0%);
        /// </summary>
        [JsonIgnore]
        public double Value { get; set; }

        /// <summary>
        /// An optional calculated PWM value for one actor.
        /// </summary>
        [JsonIgnore]
        public int PWMValue { get; set; }

        /// <summary>
        /// An optional serialized raw string.
        /// </summary>
        [JsonIgnore]
        public string AsRawString { get; set; }

        /// <summary>
        /// Is this a blank dilution?
        /// </summary>
        [JsonIgnore]
        public bool IsBlank { get { return ID == 0; }}
        /// <summary>
        /// A string that describes the current setting.
        /// </summary>
        [JsonIgnore]
        public string Detail { get { return string.Format("ID={0} M1={1} M2={2} PWM={3}", ID, M1, M2, PWMValue); } }

        /// <summary>
        /// String value or raw serialization.
        /// </summary>
        /// <returns></returns>
        public override string ToString() => AsRawString ?? $"{Value:0.#}";

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        ///   <c>true</c> if the specified object  is equal to the current object; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Equality uses ID alone, so two settings with different M1, M2 or stage flags but the
            // same ID count as equal. Any other type, or null, compares as false.
            var d = obj as DilutionSetting;
            // Keep this consistent with GetHashCode, which also uses ID only. Because ID is
            // settable, changing it while the setting sits in a hash set or dictionary key makes
            // the entry unreachable.
            return d == null ? false : d.ID == ID;
        }
        /// <summary>
        /// Returns the ID of the element as hash code.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object" />.
        /// </returns>
        public override int GetHashCode()
        {
            // Using ID directly as the hash means equal IDs always hash alike, matching Equals. ID
            // 0 marks a blank, so every blank setting equals every other blank.
            return ID;
        }
    }
}
