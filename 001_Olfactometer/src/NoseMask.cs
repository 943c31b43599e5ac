/*
 * Nose mask choices, with None as the default value 0.
 */
namespace Olfactometer
{
	public enum NoseMask
	{
		None,
		PrimaryLeft,

		Right

	}
}
