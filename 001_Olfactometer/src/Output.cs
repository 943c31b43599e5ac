/*
 * Describes one digital output by name, port and bank. Its runtime State raises PropertyChanged
 * and is excluded from JSON. Bank falls back to OutputAggregateBase.DigitalOutBank when missing
 * from JSON. IsCustomerVisible hides outputs named Heating or PWM, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Olfactometer
{
    /// <summary>
    /// a single digital output with a wired port and a state
    /// </summary>
    public class Output : INotifyPropertyChanged
    {
        public string Name { get; set; }
        private bool _state;

        [JsonIgnore]
        public bool State
        {
            get { return _state; }
            set
            {
                _state = value;
                NotifyPropertyChanged("State");
            }
        }

        public int Wired { get; set; }

        /// <summary>
        /// Extra ports besides Wired. ToString joins them with commas.
        /// </summary>
        public List<int> OtherWired { get; set; } = new List<int>();

        public override string ToString()
        {
            return $"[Digital Output {Name} wired at port {Wired}, State={State}, Bank={Bank}, Others={string.Join(",", OtherWired)}]";
        }

        [DefaultValue(OutputAggregateBase.DigitalOutBank)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public int Bank { get; set; }

        public bool IsCustomerVisible
        {
            // Name must not be null here, because Equals is called on it.
            get => !Name.Equals("Heating", StringComparison.InvariantCultureIgnoreCase)
                   && !Name.Equals("PWM", StringComparison.InvariantCultureIgnoreCase);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
