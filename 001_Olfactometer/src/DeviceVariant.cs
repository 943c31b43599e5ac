/*
 * Device variants with fixed numeric values; Unknown is kept apart at 9999.
 */
namespace Olfactometer
{
	public enum DeviceVariant
	{
		Evolution = 1,
		EvoEight = 2,
		EvoNine = 3,
		EvolutionEightSeat = 4,
		Unknown = 9999
	}
}
