/*
 * Motor result states, with None as the default value 0.
 */
namespace Olfactometer
{
	public enum MotorStatus
	{
		None,
		Failed,
		Success,
		Pending
	}
}
