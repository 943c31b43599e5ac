/*
 * Severity levels for device state events, from informative up to fatal.
 */
namespace Olfactometer
{
	public enum DeviceStateSeverity
	{
		Informative,
		Warning,
		Fatal

	}
}
