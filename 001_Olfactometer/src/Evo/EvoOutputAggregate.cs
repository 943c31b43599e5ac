using System;
using System.Linq;
using log4net;
using Olfactometer.Base;
using Olfactometer.PowerOutputs;


namespace Olfactometer.Evo
{
    /// <summary>
    /// Evolution-device's hardware outputs descriptior.
    /// </summary>
    public class EvoOutputAggregate : OutputAggregateBase
    {
        private new static readonly ILog Logger = LogManager.GetLogger(typeof(EvoOutputAggregate));

        /// <summary>
        /// Implemented abstract base class function
        /// </summary>
        /// <param name="which">the output to set</param>
        /// <param name="newState">the new state</param>
        public override void SetOutput(int which, bool newState)
        {
            var output = FindOutput(which);
            if (output != null)
            {
                // we handle this output highly speciificially...
                if (output.Name == "PWM")
                {
                    Logger.Info($"PWM, set state to {newState}");
                }

                SetOutputInternal(output, newState);
            }
            else
            {
                Logger.Warn($"Attempt to access unknown output {which}");
            }
        }

        /// <summary>
        /// Implemented abstract base class function
        /// </summary>
        /// <param name="which"> the ordinal number of the val in the Inputs list</param>
        public override void GetAnalogOutput(int which)
        {
            var analogInput = FindInput(which);
            if (analogInput != null)
            {
                Logger.Debug($"Reading analog output/input {analogInput}");
                // Bank 5 is the one the command queue drops on timeout instead of failing; the
                // input index goes with the command, so a dropped read leaves nothing behind.
                var command = new TMCLCommand
                {
                    CommandID = TMCL_COMMAND.GET_OUTPUT,
                    Type = (byte)which,
                    MotorOrBank = AnalogInBank,
                    Value = 0
                };

                OnCommandEvent(new CommandEventArgs(command, this, e => OnActorFeedback(e, which)));
            }
            else
            {
                Logger.Warn($"{which} does not specifiy a valid analog input.");
            }
        }

        /// <summary>
        /// Implements abstract base class function
        /// </summary>
        /// <param name="which">the output line to toggle</param>
        public override bool? ToggleOutput(int which)
        {
            var output = FindOutput(which);
            if (output != null)
            {
                SetOutputInternal(output, !output.State);
                return output.State;
            }
            else
            {
                Logger.Warn($"Attempt to access unknown output {which}");
                return null;
            }
        }

        /// <summary>
        /// Control PWM device on board. Since we have no evidence yet if this is supposed to be an analog/PWM-defice.
        /// At least the prototype-bridge had a linear output curve implemented with PWM edges. This has been claimed to
        /// be an input-data bug (kHz instead of Hz)... - We still dont know!
        /// </summary>
        /// <param name="which">the output to control</param>
        /// <param name="value">the value to set</param>
        public void SetPWM(int which, int value)
        {
            var command = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_OUTPUT,
                Type = (byte)which,
                MotorOrBank = PwmBank,
                Value = value
            };

            OnCommandEvent(new CommandEventArgs(command));
        }
 
        /// <summary>
        /// Late binding of feedback from the device...
        /// </summary>
        protected void OnActorFeedback(ActorFeedbackEventArgs e, int inputWire)
        {
            if (e.Reply.CommandID == TMCL_COMMAND.GET_OUTPUT )
            {
                // The first input with this wire number wins; if none is found, the value is
                // only logged.
                var entry =
                    Inputs.FirstOrDefault(
                        inp => inp.Wired == inputWire);

                // mutable, but immutable structure: there's no value notify mechanism in the base class yet
                if (entry != null)
                {
                    entry.Value = e.Reply.Value;
                }

                Logger.Debug($"Read analog input value {e.Reply.Value} for WiredTo {entry?.Wired}");
            }
        }

        /// <summary>
        /// Function to find if a hardware setting exists
        /// </summary>
        /// <param name="wired">the hardware setting for which we're searching</param>
        /// <returns>a context object with the hardware output</returns>
        private Output FindOutput(int wired)
        {
            return Outputs.FirstOrDefault(x => x.Wired == wired);
        }

        /// <summary>
        /// Function to find if a hardware input devce exists
        /// </summary>
        /// <param name="wired">input device ordinal index</param>
        /// <returns>context object for input device</returns>
        private AnalogInput FindInput(int wired)
        {
            return Inputs.FirstOrDefault(x => x.Wired == wired);
        }

        /// <summary>
        /// Helper function to set hardware setting
        /// </summary>
        /// <param name="output">better: descriptor of output</param>
        /// <param name="state">new requested state</param>
        private void SetOutputInternal(Output output, bool state)
        {
            // Bank 2 holds the digital outputs; OtherWired outputs are driven with the same state
            // right after the main one.
            var command = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_OUTPUT,
                Type = (byte)output.Wired,
                MotorOrBank = DigitalOutBank,                        // use as output bank index
                Value = (state ? 1 : 0)
            };

            Logger.Info($"Setting output {output} to {state}, OtherWired Size {output.OtherWired.Count}");
            OnCommandEvent(new CommandEventArgs(command));

            if (output.OtherWired.Count > 0)
            {
                foreach (var other in output.OtherWired)
                {
                    var cmd = new TMCLCommand
                    {
                        CommandID = TMCL_COMMAND.SET_OUTPUT,
                        Type = (byte)other,
                        MotorOrBank = DigitalOutBank,                        // use as output bank index
                        Value = (state ? 1 : 0)
                    };

                    OnCommandEvent(new CommandEventArgs(cmd));
                }
            }



            // The state is recorded and change is announced once the commands are queued, not
            // after the device replies.
            output.State = state;
            OnOutputsChanged("Outputs");
        }
    }
}
