/*
 * Carries a device reply back to the actor that issued the command, along with the callback that
 * will handle it.
 */
using Olfactometer.Networking;
using Serilog;
namespace Olfactometer.Base;
public class ActorFeedbackEventArgs : EventArgs
{
    public readonly IActor Initiator;
    public readonly TMCLReply Reply;
    /// <summary>
    /// Device.OnActorFeedback calls this with these same arguments without a null check, so it must
    /// be set.
    /// </summary>
    public readonly Action<ActorFeedbackEventArgs> FeedbackHandler;
    public ActorFeedbackEventArgs(IActor initiator, TMCLReply reply, Action<ActorFeedbackEventArgs> feedbackHandler)
    {
        Initiator = initiator;
        Reply = reply;
        FeedbackHandler = feedbackHandler;
    }
}
