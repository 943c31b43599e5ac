using System;
using Olfactometer;
using EvoControl.Properties;
using Olfactometer.Evo;

namespace EvoControl.Measurement.Scripting {
    /// <summary>
    /// Event arguments for the stress test progress notifications
    /// </summary>
    public class StressTestProgressUpdate : EventArgs {
        /// <summary>
        /// Carries text-only status and progress fields for stress test notifications.
        /// </summary>
        public string StatusString {
            get;set;
        }
        public string ProgressString {
            get;set;
        }
    } 
}
