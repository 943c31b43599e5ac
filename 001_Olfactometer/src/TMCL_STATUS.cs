/*
 * Single-byte status values: 100 and 101 are set apart from codes 1 to 6.
 */
namespace Olfactometer
{
	public enum TMCL_STATUS : byte
	{
		SUCCESS = 100,
		COMMAND_LOADED = 101,
		CHECKSUM_ERROR = 1,
		INVALID_COMMAND = 2,
		TYPE_ERROR = 3,
		INVALID_VALUE = 4,
		EEPROM_LOCKED = 5,
		COMMAND_NOT_AVAILABLE = 6
	}
}
