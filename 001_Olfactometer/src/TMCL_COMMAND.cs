/*
 * Command codes stored in a single byte. The values are fixed and have gaps between them, so each
 * member must keep its exact number rather than rely on automatic numbering.
 */
namespace Olfactometer
{
    // ReSharper disable InconsistentNaming
    public enum TMCL_COMMAND : byte
    {
        MOTOR_STOP = 3,
        MOVE_TO_POSITION = 4,

        SET_AXIS_PARAMETER = 5,
        GET_AXIS_PARAMETER = 6,
        SET_GLOBAL_PARAMETER = 9,
        GET_GLOBAL_PARAMETER = 10,

        STORE_GLOBAL_PARAMETER = 11,
        RESTORE_GLOBAL_PARAMETER = 12,
        REF_SEARCH = 13,

        SET_OUTPUT = 14,
        GET_OUTPUT = 15,

        REQUEST_FIRMWARE_VERSION = 0x88,
        REQUEST_TARGET_REACHED = 0x8A


    }
}
