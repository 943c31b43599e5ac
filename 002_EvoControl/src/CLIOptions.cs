/*
 * Declares the command-line options read through the CommandLine library: an optional language,
 * plus three switches that are off unless given, for advanced features, skipping the pressure
 * gauge, and silencing the expired-calibration warning.
 */
using CommandLine;

namespace EvoControl
{
    public class CLIOptions
    {
        [Option(HelpText = "use provided language", Required = false)]
        public string Language { get; set; }

        [Option(HelpText = "enable advanced or experimental features", Required = false, Default = false)]
        public bool Advanced { get; set; }

        [Option(HelpText = "disable reading the pressure gauge", Required = false, Default = false)]
        public bool DisablePressureGauge { get; set; }

        /// <summary>
        /// Only this option sets its own short and long names; the others use the library's default
        /// names.
        /// </summary>
        [Option('i', "ignoreExpiration", HelpText = "do not issue warning about expired calibration", Required = false, Default = false)]
        public bool IgnoreExpiredCalibration { get; set; }
    }
}
