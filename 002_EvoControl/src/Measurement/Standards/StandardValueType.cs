using System;

namespace EvoControl.Measurement.Standards
{
    /// <summary>
    /// Which bound a StandardValue checks against.
    /// </summary>
    public enum StandardValueType
    {
        Exact,
        Minimum,
        Maximum,
        Range
    }

    /// <summary>
    /// A check of a value against a StandardValue; true when the value passes.
    /// </summary>
    public delegate bool StandardValueCheck<T>(T val, StandardValue<T> stdVal) where T : struct, IComparable;
}
