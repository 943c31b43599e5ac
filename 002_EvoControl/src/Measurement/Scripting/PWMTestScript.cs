/*
 * Drives a valve port with random PWM values while switching between random non-blank dilutions,
 * and reports each pair as a message. TaskMethod opens PWMPort and the main valve before looping,
 * and CleanUpContinuation closes both again once the loop is cancelled.
 */
using System;
using System.Linq;
using Olfactometer;
using Olfactometer.Evo;
using Olfactometer.Motors;

namespace EvoControl.Measurement.Scripting
{
    public class PWMTestScript : DeviceScript {

        public int WaitTime { get; set; }
        public int PWMPort { get; set; }
        public int LowerLimit { get; set; }
        public int UpperLimit { get; set; }

        // Task method loops until cancelled, pausing WaitTime between steps.
        //
        protected override bool TaskMethod() {

            // Open the valves
            //
            Olfactometer.Outputs.SetOutput(PWMPort, true);
            Olfactometer.Outputs.GetOutputByName("MainValve", out var mainValve);
            Olfactometer.Outputs.SetOutput(mainValve, true);

            // Blank dilutions are left out so that every step presents a real dilution. The list
            // is built once, before the loop.
            var validDilutions = Olfactometer.DilutionSystem.Dilutions
                .Where(x => !x.IsBlank)
                .ToList();
 
            Random random = new Random();

            EvoOutputAggregate evoOutputs = Olfactometer.Outputs as EvoOutputAggregate;

            while(true){
                
                // set the PWM
                //
                var pwm = random.Next(this.LowerLimit, this.UpperLimit);
                // Random.Next excludes its upper bound. With LowerLimit 10 and UpperLimit 20, the
                // value sent is 10 to 19, and UpperLimit itself is never used.
                evoOutputs.SetPWM(PWMPort, pwm);

                // Select new dilution
                //
                int dilPos = random.Next(0, validDilutions.Count);

                // Set new dilution
                //
                Olfactometer.DilutionSystem.SetDilution(validDilutions[dilPos]);
                var dilStr = validDilutions[dilPos].Detail;

                // report
                //
                OnEvoMessageEvent(String.Format("PWM: {0}, VDS: {1}", pwm, dilStr));
                // Each PWM and dilution pair is held for WaitTime before the next random draw.
                Pause(WaitTime);
            }
        }

        // cleanup forces PWM closed if cancelled from the gui
        //
        protected override bool CleanUpContinuation() {
            // The main valve is looked up by name again, because TaskMethod kept its number only
            // in a local variable.
            Olfactometer.Outputs.GetOutputByName("MainValve", out var mainValve);
            Olfactometer.Outputs.SetOutput(mainValve, false);
            Olfactometer.Outputs.SetOutput(this.PWMPort, false);
            return true;
        }
    }
}
