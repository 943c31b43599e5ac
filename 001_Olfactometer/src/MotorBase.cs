/*
 * Abstract base for motor actors that reads wiring, name, step count and resolution from a
 * descriptor, converts between steps and microsteps, and exposes step, microstep and encoder
 * positions that raise PropertyChanged whenever they are set. Subclasses supply MoveTo and get a
 * target queue, a lock object and a current microstep target. Descriptor must be assigned before
 * the derived properties are read, since they dereference it.
 */
using System;

namespace Olfactometer
{
    
    
    using System.Collections.Generic;

    using log4net;

    public abstract class MotorBase : IActor, System.ComponentModel.INotifyPropertyChanged
    {
        protected MotorBase()
        {
        }

        public event EventHandler<MotorStatusEventArgs> MotorStatusChanged;

        public event EventHandler<CommandEventArgs> CommandEvent;
        
        /// <summary>
        /// Queue&lt;T&gt; is not synchronized on its own; Lock is the shared object available for
        /// guarding it.
        /// </summary>
        protected readonly Queue<MotorQueueItem> TargetQueue = new Queue<MotorQueueItem>();

        protected readonly object Lock = new object();

        public EvoJsonMotorDescriptor Descriptor { get; set; }

        public byte WiredTo => (byte)Descriptor.Wired;

        public string Name => Descriptor.Name;

        public int Segments => Descriptor.Steps;

        public int Resolution => Descriptor.Resolution;
        
        private int _positionMicroSteps;

        private int _encoderPosition;
        private int _positionSteps;

        public MotorType Type { get; set; }
        
        public abstract void MoveTo(int moveToStep);

        protected static readonly ILog Logger = LogManager.GetLogger("MotorBase");

        protected virtual void OnMotorStatusChanged(MotorStatusEventArgs e)
        {
            // The null-conditional call makes raising a no-op when nothing is subscribed.
            this.MotorStatusChanged?.Invoke(this, e);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public int PositionSteps
        {
            get => this._positionSteps;
            // Notification fires on every set, even when the value is unchanged.
            protected set
            {
                this._positionSteps = value;
                this.OnPropertyChanged(nameof(this.PositionSteps));
            }
        }

        public int EncoderPosition
        {
            get => this._encoderPosition;
            // Unlike the other positions, this setter is public.
            set
            {
                this._encoderPosition = value;
                this.OnPropertyChanged(nameof(this.EncoderPosition));
            }
        }

        protected int CurrentTargetMicrosteps { get; set; }

        public int PositionMicroSteps
        {
            get => this._positionMicroSteps;
            protected set
            {
                this._positionMicroSteps = value;
                this.OnPropertyChanged(nameof(this.PositionMicroSteps));
            }
        }
        
        /// <summary>
        /// Microsteps per step are computed in double and then truncated; with Resolution 3200 and
        /// Segments 200, step 5 gives 80.
        /// </summary>
        protected int MicroFromStep(int step) => (int) (((double) this.Resolution / this.Segments) * step);

        /// <summary>
        /// Inverse of MicroFromStep with halves rounded away from zero: with 3200/200, microstep 88
        /// gives 5.5, so 6, and -88 gives -6.
        /// </summary>
        protected int StepFromPosition(int microstep) => (int) Math.Round(microstep * (double) this.Segments / this.Resolution, MidpointRounding.AwayFromZero);
        
        public int StepModulo
        {
            get
            {
                // C# % keeps the dividend's sign, so -3 % 200 is -3, and adding Segments wraps it
                // to 197.
                var stepModulo = this.PositionSteps % this.Segments;
                if (stepModulo < 0)
                    stepModulo += this.Segments;
                return stepModulo;
            }
        }

        public override string ToString() => $"{Enum.GetName(typeof(MotorType), this.Type)} " +
                                             $"Absolute Step {this.PositionSteps} Resolution: {this.Resolution}, Segments {this.Segments}";
        
        protected void OnPropertyChanged(string propName)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }

        protected void OnCommandEvent(CommandEventArgs e)
        {
            this.CommandEvent?.Invoke(this, e);
        }
    }
}
