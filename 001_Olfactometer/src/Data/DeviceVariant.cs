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
    Unknown = 9999
}
