/*
 * Queue entry that pairs a target micro-step position with a TMCL command; ToString shows only the
 * target.
 */
namespace Olfactometer
{
    public class MotorQueueItem
    {
        public int TargetMicro { get; set; }

        public TMCLCommand Command { get; set; }

        public override string ToString()
        {
            return $"[Micro-Step {this.TargetMicro}]";
        }
    }
}
