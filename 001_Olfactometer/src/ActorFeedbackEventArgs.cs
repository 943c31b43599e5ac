using System;
using System.Linq;

namespace Olfactometer
{
    /// <summary>
    /// Event arguments carrying a reply back to the actor that initiated a TMCL command.
    /// </summary>
    public class ActorFeedbackEventArgs : EventArgs
    {
        /// <summary>
        /// The actor which initiated the command.
        /// </summary>
        public readonly IActor Initiator;
        /// <summary>
        /// The reply object.
        /// </summary>
        public readonly TMCLReply Reply;
        /// <summary>
        /// The feedback method used for returning the reply.
        /// </summary>
        public readonly ActorFeedbackHandler FeedbackHandler;

        /// <summary>
        /// Creates a new envent argument object.
        /// </summary>
        /// <param name="initiator">The actor that initiated the command.</param>
        /// <param name="reply">The reply object returned.</param>
        /// <param name="feedbackHandler">The method that the actor want to have executed in -- since the feedback might arrive
        /// from a different thread.</param>
        public ActorFeedbackEventArgs(IActor initiator, TMCLReply reply, ActorFeedbackHandler feedbackHandler)
        {
            // The three fields are readonly, so the reply, its initiator and the callback stay
            // fixed once the event is raised. Any of them may be null, since nothing here checks
            // them, and subscribers must allow for that.
            this.Initiator = initiator;
            this.Reply = reply;
            this.FeedbackHandler = feedbackHandler;
        }
    }
}
