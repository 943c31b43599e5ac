/*
 * Polls the device's pressure input while the main valve is open and turns the reading into gauge
 * state: needle angle, text in bar and a green, orange or red brush. TryStart starts a 2.5-second
 * timer only when the device reports a "Pressure" input; Stop halts it and restores the idle
 * display. Each tick converts the raw value with ReadingToBar and compares the result with the
 * calibrated single- or dual-mask pressure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Olfactometer.Base;
using System;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows.Media;

namespace EvoControl.ViewModels.HardwareTest
{
    public partial class PressureGaugeViewModel : ObservableObject
    {
        private readonly Timer _timer;

        private Device Device { get; }

        [ObservableProperty]
        private double pointerRotation = -90;

        [ObservableProperty]
        private string lastReading;

        [ObservableProperty]
        private bool isActive;

        [ObservableProperty]
        private SolidColorBrush warningLevel = Brushes.Green;

        public PressureGaugeViewModel(Device device)
        {
            Device = device;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread.
            _timer = new Timer()
            {
                Interval = 2500,
            };
            _timer.Elapsed += TimerElapsed;
        }

        public void TryStart()
        {
            // Without a device or a pressure input the timer stays off and IsActive stays false.
            if (Device == null || !Device.Outputs.GetInputByName("Pressure", out int pressureInput))
                return;

            _timer.Start();
            IsActive = true;
        }

        public void Stop()
        {
            // Repeated calls after stopping leave the display untouched.
            if (IsActive == false)
                return;

            _timer.Stop();
            IsActive = false;
            LastReading = string.Empty;
            PointerRotation = -90;
            WarningLevel = Brushes.Green;
        }

        /// <summary>
        /// A null reading gives the resting needle at -90 degrees and a "?" label.
        /// </summary>
        static (double pointerRotation, double bar, string reading) ReadingToBar(double? reading)
        {
            if (reading == null)
                return (-90, 0, "?");

            const double value2BarAmplification = 0.0003814697265625;
            const double value2BarOffset = -2.5;

            const double pressureMinBar = 0;   // minimum bar on gauge
            const double pressureMaxBar = 3.5; // maximum bar on gauge
            const double gaugeSweepDeg = 315;

            var bar = value2BarAmplification * reading.Value + value2BarOffset;
            // The value is clamped to 0 to 3.5 bar, so the needle never leaves the dial.
            bar = Math.Min(pressureMaxBar, Math.Max(pressureMinBar, bar));
            // The 0 to 3.5 bar range maps linearly onto a 315 degree sweep starting at -90: 0 bar
            // gives -90, 1.75 bar gives 67.5 and 3.5 bar gives 225 degrees.
            var rotationDeg = (bar - pressureMinBar) / (pressureMaxBar - pressureMinBar) * gaugeSweepDeg - 90;
            return (rotationDeg, bar, $"{bar:0.0}");
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            if(Device?.Outputs == null)
                return;

            if (!Device.Outputs.GetOutputByName("MainValve", out var mainValveOutput) ||
                !Device.Outputs.GetInputByName("Pressure", out int pressureInput))
                return;

            // With the device status false the tick ends and the previous reading stays displayed.
            if (!Device.Status) return;

            if (Device.Outputs.Outputs.First(o => o.Wired == mainValveOutput).State) //if mainvalve is open
            {
                // Refreshes the input values before the pressure input is read below.
                Device.Outputs.GetAnalogOutput(pressureInput); //update device

                // If no input is wired to the pressure channel the value is null and the gauge
                // shows "?".
                var input = Device.Outputs.Inputs.FirstOrDefault(inp => inp.Wired == pressureInput)?.Value;
                var (rotation, bar, reading) =
                    ReadingToBar(input);

                LastReading = reading;
                PointerRotation = rotation;

                double nominalPressure = Device.ModelData.Calibration.SingleMaskPressure; //set pressure to standard value

                // An open extra valve switches the reference to the dual-mask pressure.
                if (Device.Outputs.GetOutputByName("ExtraValve", out var extraValveOutput))
                {
                    if (Device.Outputs.Outputs.First(o => o.Wired == extraValveOutput).State) //if extravalve is open
                    {
                        nominalPressure = Device.ModelData.Calibration.DualMaskPressure; //set to dual mask pressure
                    }
                }

                // A negative nominal pressure counts as unset, so no warning colour is chosen from
                // it.
                if (nominalPressure >= 0)
                {
                    // Example: nominal 2.0 bar and reading 1.7 bar give a deviation of 0.3, at
                    // least 0.2 but below 0.4, so the brush turns orange.
                    double deviation = Math.Abs(nominalPressure - bar);

                    //the device needs some time to adjust pressure when valves are opened or closed
                    //we set warning levels: orange warning in case 10-20% deviation from normal path pressure, red alarm in case more than 20%
                    if (deviation >= 0.2 * nominalPressure)
                        WarningLevel = Brushes.Red;
                    else if (deviation >= 0.1 * nominalPressure)
                        WarningLevel = Brushes.Orange;
                    else
                        WarningLevel = Brushes.Green;
                }
                else
                    WarningLevel = Brushes.Green; //no debug necessary if nominal pressure is not set
            }
            else
            {
                // With the main valve closed the gauge shows zero instead of polling the input.
                LastReading = "0.0";
                PointerRotation = -90;
                WarningLevel = Brushes.Green;
            }
        }
    }
}
