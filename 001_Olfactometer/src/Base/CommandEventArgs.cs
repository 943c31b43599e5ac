/*
 * Wraps a command that an actor raises through CommandEvent, which Device routes to
 * CommandQueue.Enqueue; the sender and reply callback are optional.
 */
using Olfactometer.Networking;
namespace Olfactometer.Base;
public class CommandEventArgs : EventArgs
{
    public readonly TMCLCommand Command;
    public readonly IActor? Initiator;
    public readonly Action<ActorFeedbackEventArgs>? FeedbackHandler;
    /// <summary>
    /// The constructor leaves this null, so only code outside the constructor sets it.
    /// </summary>
    public DateTime? Timestamp; //Nullable!!!
    public CommandEventArgs(TMCLCommand cmd, IActor? initiator = null,
        Action<ActorFeedbackEventArgs>? feedbackHandler = null)
    {
        Command = cmd;
        Initiator = initiator;
        FeedbackHandler = feedbackHandler;
    }
}
