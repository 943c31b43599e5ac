using System;
using System.Net;
using System.Threading.Tasks;
using log4net;

namespace Olfactometer 
{
    /// <summary>
    /// Command with references to initiator and callback method.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        /// <summary>
        /// The TMCL command object.
        /// </summary>
        public readonly TMCLCommand Command;
        /// <summary>
        /// The object that initiated the command.
        /// </summary>
        public readonly IActor Initiator;
        /// <summary>
        /// The callback delegate for the response.
        /// </summary>
        public readonly ActorFeedbackHandler FeedbackHandler;
        /// <summary>
        /// An optional timestamp.
        /// </summary>
        public DateTime? Timestamp;

        /// <summary>
        /// Create a new command and specify who will receive the callback.
        /// </summary>
        /// <param name="cmd">The command object</param>
        /// <param name="initiator">An the initiator of the command. If ommitted there will be no callback of the initiator.</param>
        /// <param name="feedbackHandler">A delegate of the method that should be called when a response occured. If ommitted
        /// no callback is executed.</param>
        public CommandEventArgs(TMCLCommand cmd, IActor initiator = null, ActorFeedbackHandler feedbackHandler = null)
        {
            // Initiator and FeedbackHandler default to null, so a command queued without them gets
            // no callback. Only Timestamp can be changed after construction.
            this.Command = cmd;
            this.Initiator = initiator;
            this.FeedbackHandler = feedbackHandler;
        }
    }
    /// <summary>
    /// A base class for feedback handling from hardware devices.
    /// </summary>
    public abstract class CommandQueueBase : IDeviceStateSupplier
    {
        /// <summary>
        /// The logger object.
        /// </summary>
        protected static readonly ILog Logger = LogManager.GetLogger("CommandQueueBase");

        /// <summary>
        /// Queues a command for sending.
        /// </summary>
        /// <param name="sender">The initiator of the command.</param>
        /// <param name="e">A CommandEventArgs object.</param>
        public abstract void Enqueue(object sender, CommandEventArgs e);
        /// <summary>
        /// Initiallizer with an remote IP adress.
        /// </summary>
        /// <param name="remote">The remote IP adress object.</param>
        public abstract Task Init(IPAddress remote);


        #region Events
        /// <summary>
        /// An event to report back state information.
        /// </summary>
        public event EventHandler<ActorFeedbackEventArgs> ActorFeedback;
        /// <summary>
        /// Raises the ActorFeedback event.
        /// </summary>
        /// <param name="e">Event arguments</param>

        protected virtual void OnActorFeedback(ActorFeedbackEventArgs e)
        {
            // The null-conditional invoke reads the delegate once, so a raise with no subscribers
            // is a no-op and a subscriber leaving mid-raise cannot cause a null dereference.
            // Handlers run on the calling thread, which may be a network thread; FeedbackHandler
            // exists so the actor can choose where the reply is handled.
            ActorFeedback?.Invoke(this, e);
        }
        /// <summary>
        /// Raises the DeviceState event.
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected void OnDeviceErrorEvent(DeviceStateEventArgs e)
        {
            // Despite its name, this raises DeviceState for any state report, not only errors. It
            // is not virtual, so derived queues cannot intercept it, whereas OnActorFeedback can
            // be overridden.
            DeviceState?.Invoke(this, e);
        }
        /// <summary>
        /// An event to report device state information.
        /// </summary>
        public event EventHandler<DeviceStateEventArgs> DeviceState;
        #endregion
    }
}
