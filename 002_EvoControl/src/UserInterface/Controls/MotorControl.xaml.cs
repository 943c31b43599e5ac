using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

using MotorType = Olfactometer.Motors.MotorType;
using IStepperMotor = Olfactometer.Motors.IStepperMotor;
using MotorStatus = Olfactometer.Motors.MotorStatus;

namespace EvoControl.UserInterface.Controls
{
    /// <summary>
    /// Interaction logic for MotorControl.xaml
    /// </summary>
    public partial class MotorControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The event is static, so every MotorControl raises through it. Handlers tell the motors
        /// apart by TargetMotor.
        /// </summary>
        public static event EventHandler<BubbleClickEventArgs> BubbleClickEvent;

        public static readonly DependencyProperty MotorTypeProperty = 
            DependencyProperty.Register("MotorType", typeof(MotorType), typeof(MotorControl), 
                new FrameworkPropertyMetadata(MotorType.None));


        public MotorControl()
        {
            this.InitializeComponent();
            // Keep this one list instance. The setter raises no change, so UpdateBubbles clears
            // and refills the list instead of replacing it.
            this.Bubbles = new BindingList<Bubble>();
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// This property holds the motor type for the current control. 
        /// Note: The silver needle as well as the "needle" are defined as "motors"
        /// </summary>
        public MotorType Type
        {
            get { return (MotorType)this.GetValue(MotorTypeProperty); }
            set { this.SetValue(MotorTypeProperty, value); }
        }

        /// <summary>
        /// Holds the items to display in the MotorControl
        /// </summary>
        public BindingList<Bubble> Bubbles { get; set; }




        private double _lastVerified;
        /// <summary>
        /// Holds the angle of the last verified bubble
        /// </summary>
        public double LastVerified
        {
            get => _lastVerified;
            set
            {
                _lastVerified = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Raises the BubbleClickEvent after a bubble has been clicked.
        /// </summary>
        protected virtual void OnBubbleClickEvent(BubbleClickEventArgs e)
        {
            BubbleClickEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Reset the bubble state whenever we right-click on the motor
        /// </summary>
        private void ResetBubbleState(object sender, MouseButtonEventArgs e)
        {
            // A right-click anywhere on the control sets every bubble back to None. Each State
            // setter notifies, so every ellipse repaints.
            foreach (var item in Bubbles)
            {
                item.State = MotorStatus.None;
            }
        }

        /// <summary>
        /// Is called whenever we click the bubble of a motor
        /// </summary>
        private void BubbleClick(object sender, RoutedEventArgs e)
        {
            Button bubble = sender as Button;
            // Tag is bound to the bubble's Index, not its list position. With inverted flow and 8
            // bubbles, clicking position 3 gives Tag 5. Bubbles[5].Index is 3, so the clicked
            // bubble itself becomes Pending.
            int pos = Convert.ToInt32(bubble.Tag);
            if (bubble != null)
            {
                // Remember to also change index pos if we invert flow for indexing bubbles array
                int index = Bubbles[pos].Index;

                // Set the state of our motor control bubble
                Bubbles[index].State = MotorStatus.Pending;

                // emit this bubble to our main window, also set wether to use absolute or relative positioning
                var relative = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                OnBubbleClickEvent(new BubbleClickEventArgs(pos, Type, !relative));
            }
        }

        /// <summary>
        /// This function updates the internal bubble model from the step positions passed to it
        /// </summary>
        public void UpdateBubbles(IStepperMotor motor)
        {
            // circle with radius r and offset s -> parametric (x, y) = (s.X + r*cos(t), s.Y + r*sin(t)
            Point offset = new Point(75, 46);               // Absolute position within the canvas (in this case the center)
            // Example: at step 0, deg is 0 and p is -90°, so the bubble sits at (75-6.5,
            // 46-31-6.5) = (68.5, 8.5), the top of the dial. Angles run clockwise because canvas Y
            // grows downward.
            double outerCircle = 31;                        // Position of the outer-most bubble
            // Half the 13px button, so Position is the top-left corner that centres the bubble on
            // the circle.
            double bubbleRadius = 6.5;                      //30% of preferred 20px width,height (6.6666)
            var steps = motor.StepMap;                      // all possible step-positions
            int resolution = motor.Resolution;              // Maximum amount of steps the motor can possibly make

            // Recreate all bubble data
            Bubbles.Clear();

            // First, create appropriate positions to our bubbles
            for (int i = 0; i < steps.Count; i++)
            {
                // Example: with resolution 200, step 50 gives 90°, which lands at (99.5, 39.5) on
                // the right. A resolution of 0 gives infinite or NaN positions.
                double deg = ((double)steps[i] / resolution) * 360d;      // Calculate degree
                double p = (deg - 90) * (Math.PI / 180);                          // Transform to radian and shift

                Bubbles.Add(new Bubble()
                {
                    DegreePos = deg,
                    Position = new Point(Math.Cos(p) * outerCircle + offset.X - bubbleRadius,
                                         Math.Sin(p) * outerCircle + offset.Y - bubbleRadius),
                    //  inverse flow means: we invert index from 1 to members count
                    Index = motor.InvertFlow ? (i == 0) ? 0 : steps.Count - i : i
                });
            }
        }

        /// <summary>
        /// A nested helper class that is used to represent the items
        /// used by this control as a model for a binding list. 
        /// </summary>
        public class Bubble : INotifyPropertyChanged
        {
            private MotorStatus _state;

            /// <summary>
            /// Serves as the button Tag and as the list position looked up in BubbleClick.
            /// </summary>
            public int Index { get; set; }

            public Point Position { get; set; }

            /// <summary>
            /// Degrees measured clockwise from the top of the dial.
            /// </summary>
            public double DegreePos { get; set; }

            public MotorStatus State
            {
                get => _state;
                set
                {
                    _state = value;
                    this.NotifyPropertyChanged();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
