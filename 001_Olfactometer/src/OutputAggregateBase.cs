/*
 * Base for devices that expose named digital outputs and analog inputs and report commands through
 * events. Lookups search the Outputs and Inputs collections, matching names case-insensitively
 * with the invariant culture and taking the first match. Derived classes implement how outputs are
 * set, toggled and read, and raise CommandEvent and PropertyChanged through the two protected
 * helpers.
 */
namespace Olfactometer
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using log4net;

    public abstract class OutputAggregateBase : IActor, INotifyPropertyChanged
    {
        public const int AnalogInBank = 5;
        public const int PwmBank = 3;
        public const int DigitalOutBank = 2;
        protected static readonly ILog Logger = LogManager.GetLogger(typeof(OutputAggregateBase).Name);

        public ObservableCollection<AnalogInput> Inputs { get; set; } = new ObservableCollection<AnalogInput>();

        public ObservableCollection<Output> Outputs { get; protected set; } = new ObservableCollection<Output>();

        protected OutputAggregateBase()
        {
        }
        
        /// <summary>
        /// Indexes by position in Outputs, not by the Wired port; any index outside 0..Count-1
        /// gives null rather than throwing.
        /// </summary>
        public bool? this[int idx]
        {
            get
            {
                if (idx >= 0 && idx < Outputs.Count)
                {
                    return Outputs[idx].State;
                }

                return null;
            }
        }

        /// <summary>
        /// On a hit the output's Wired port is returned through wired with true; on a miss wired is
        /// -1 and the result is false, so callers should test the result before using wired.
        /// </summary>
        public bool GetOutputByName(string name, out int wired)
        {
            Output output = Outputs.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (output != null)
            {
                wired = output.Wired;
                return true;
            }

            wired = -1;
            return false;
        }

        public bool? GetOutputStateByName(string name)
        {
            return Outputs.FirstOrDefault(op => op.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))?.State;
        }

        /// <summary>
        /// Matches the Wired port rather than the list position the indexer uses; null when no
        /// output has that port.
        /// </summary>
        public bool? GetOutputStateByWire(int wired)
        {
            return Outputs.FirstOrDefault(op => op.Wired == wired)?.State;
        }

        public bool GetInputByName(string name, out int wired)
        {
            AnalogInput input = Inputs.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (input != null)
            {
                wired = input.Wired;
                return true;
            }

            wired = -1;
            return false;

        }

        public abstract void SetOutput(int which, bool newState);

        public abstract void ToggleOutput(int which);

        public abstract void GetAnalogOutput(int which);

        public event EventHandler<CommandEventArgs> CommandEvent;
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnCommandEvent(CommandEventArgs e)
        {
            CommandEvent?.Invoke(this, e);
        }

        /// <summary>
        /// The empty default raises PropertyChanged with an empty property name, which WPF-style
        /// bindings read as every property having changed.
        /// </summary>
        protected void OnOutputsChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }
    }
}
