/*
 * Callback type that receives ActorFeedbackEventArgs alone, with no sender argument.
 */
namespace Olfactometer
{
    public delegate void ActorFeedbackHandler(ActorFeedbackEventArgs e);

}
