namespace Olfactometer
{
	/// <summary>
	/// Example: RAM = 0 loses coordinates on shutdown, EEPROM = 1 keeps them.
	/// </summary>
	public enum MemoryLocation: int
	{
		RAM = 0, //coordinates are lost on shutdown
		EEPROM = 1 //coordinates are not lost on shutdown
	}
}
