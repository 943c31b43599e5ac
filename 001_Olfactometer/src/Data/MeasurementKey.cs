namespace Olfactometer.Data
{
    /// <summary>
    /// Values are explicit, so stored or transmitted numbers stay stable if members are reordered.
    /// </summary>
    public enum MeasurementKey
    {
        YesNo = 1,
        DualForcedChoice = 2,
        Intensity = 3,
        HedonicTone = 4,
        TFC = 5,
        DFCHedonic = 6,
        DFCIntensity = 7,
        Unknown = 99
    }
}
