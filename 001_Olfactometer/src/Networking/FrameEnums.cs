namespace Olfactometer.Networking;

/// <summary>
/// Byte values are the protocol's command numbers and are sent as they stand, so they must not be
/// renumbered.
/// </summary>
public enum TMCLCommandId : byte
{
    MotorStop = 3,
    MoveToPosition = 4,
    SetAxisParameter = 5,
    GetAxisParameter = 6,
    SetGlobalParameter = 9,
    GetGlobalParameter = 10,
    StoreGlobalParameter = 11,
    RestoreGlobalParameter = 12,
    RefSearch = 13,
    SetOutput = 14,
    GetOutput = 15,
    RequestFirmwareVersion = 136,
    RequestTargetReached = 138
}

// TMCL™ status codes as defined by Trinamic Motion Control (TMCL-IDE reference)
public enum TMCLStatus : byte
{
    // General / success
    Success                 = 100,  // Command successfully executed
    /// <summary>
    /// Values below 100 mark errors, so a caller can treat status 100 or above as accepted.
    /// </summary>
    CommandLoaded           = 101,  // Program command loaded into memory

    // Device / protocol errors
    ChecksumError           = 1,    // Wrong REPLY checksum
    InvalidCommand          = 2,    // Invalid command
    TypeError               = 3,    // Wrong type
    InvalidValue            = 4,    // Invalid value
    EepromLocked            = 5,    // Configuration EEPROM locked
    CommandNotAvailable     = 6,    // Command not available
}
