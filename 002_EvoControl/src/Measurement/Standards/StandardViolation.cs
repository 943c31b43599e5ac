using System.Windows;
using EvoControl.Properties;

namespace EvoControl.Measurement.Standards
{
    /// <summary>
    /// Result of one standard check; Fail says whether it failed and Message holds the text shown
    /// to the user.
    /// </summary>
    public class StandardViolation
    {
        /// <summary>
        /// Message to display, assumption is that this is a violation
        /// </summary>
        public string Message { get; set; }

        public bool Fail { get; set; }

        /// <summary>
        /// starts a failed check
        /// </summary>
        /// <param name="stdVal"></param>
        /// <returns></returns>
        public static StandardViolation Failed<T>(StandardValue<T> stdVal) where T : struct, System.IComparable
        {
            // The message is just the standard value's Name, so an unnamed value gives a failure
            // with a null message.
            return new StandardViolation
            {
                Fail = true,
                Message = stdVal.Name,
            };
        }

        /// <summary>
        /// Creates a passing check, with an optional message (For future checking)
        /// </summary>
        public static StandardViolation Passed(string msg = "")
        {
            // Message defaults to an empty string, so a pass never carries a null message unless
            // one is passed in.
            return new StandardViolation
            {
                Fail = false,
                Message = msg,
            };

        }

        /// <summary>
        /// Overide ToString to give you the bad info.
        /// </summary>
        public override string ToString()
        {
            return Message;
        }

        /// <summary>
        /// Show the violation message to the user
        /// </summary>
        public void ShowMessageBox(Window win)
        {
            // Modal and owned by win, so the call blocks until the user closes the warning.
            MessageBox.Show(win, Message, Resources.StandardViolation, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
