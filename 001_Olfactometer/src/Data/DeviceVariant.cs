using Olfactometer.Motors;
using Olfactometer.PowerOutputs;
using Serilog;
using Newtonsoft.Json;
namespace Olfactometer.Data;
/// <summary>
/// Unknown and other unlisted values make ConfigureEvo throw.
/// </summary>
public enum DeviceVariant
{
    Evolution = 1,
    EvoEight = 2,
    EvoNine = 3,
    EvolutionEightSeat = 4,
    // Variants the program's methods and views name; DeviceRecord.Variant yields none of them yet.
    EvoC01 = 5,
    EvoC02 = 6,
    Evo02 = 7,
    EvoC444SV = 8,
    WithExtraValve = 9,
    Trio = 10,
    Mini = 11,
    Evo = 12,
    Dynapt = 13,
    Spaceship = 14,
    Unknown = 9999
}
