/*
 * Numbers the measurement methods with explicit values 1 to 13, plus 99 for Unknown, and
 * MethodConfig uses these values as its hash code.
 */
namespace Olfactometer.Data
{
    public enum MeasurementKey
    {
        YesNo = 1,
        DualForcedChoice = 2,
        Intensity = 3,
        HedonicTone = 4,
        TFC = 5,
        DFCHedonic = 6,
        DFCIntensity = 7,
        CustomQuality = 8,
        PausedForcedChoice = 9,
        PausedForcedChoiceLowFlow = 10,
        TriangleBag = 11,
        Astme679 = 12,
        Es09301 = 13,
        Unknown = 99
    }
}
