using Olfactometer.PowerOutputs;
namespace Olfactometer.Motors;
/// <summary>
/// disambiguate the motor type and device referenced into the secondary/primary dilution wheel, as well as the  panel stepper motor
/// </summary>
public enum MotorType : byte
{
    /// <summary>
    /// Explicit values keep the byte fixed if members are added or reordered.
    /// </summary>
    Dilution1 = 0,
    Dilution2 = 1,
    Panel = 2,
    // No motor: the default of a dial control not yet given one.
    None = 3
}
/// <summary>
/// Values start at zero for None, so an unset field reads as no nose selected.
/// </summary>
public enum NoseMask
{
    None = 0,
    PrimaryLeft = 1,
    Right = 2
}
public enum MotorStatus
{
    /// <summary>
    /// Zero means no status has been set yet.
    /// </summary>
    None = 0,

    /// <summary>
    /// the move command failed halfway
    /// </summary>
    Failed,

    /// <summary>
    /// command has completed
    /// </summary>
    Success,

    /// <summary>
    /// active newly issued query
    /// </summary>
    Pending
}
