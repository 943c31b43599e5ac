using System;

namespace EvoControl.Measurement.Standards
{
    /// <summary>
    /// Class representing a single pass/fail test against a value
    /// </summary>
    public class StandardValue<T> where T : struct, IComparable
    {
        /// <summary>
        /// Description of this value (i.e. Panel Size)
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Value to test against
        /// </summary>
        public T Value { get; set; }
        /// <summary>
        /// Maximum value, in the case of a testing a value in range
        /// </summary>
        public T MaximumValue { get; set; }
        /// <summary>
        /// Minimum value, in the case of a testing a value in range
        /// </summary>
        public T MinimumValue { get; set; }
        /// <summary>
        /// Type of check used when testing
        /// </summary>
        public StandardValueType ValueType { get; set; }

        /// <summary>
        /// What check function do we use?
        /// </summary>
        public StandardValueCheck<T> ValueCheck;

        /// <summary>
        /// Violation check for an object that contains this check. The object sets this during checking & returns it
        /// if the check fails.
        /// </summary>
        public StandardViolation ViolationObject { get; set; }

        /// <summary>
        /// Only Exact, Minimum and Maximum set a check here; any other type leaves ValueCheck null,
        /// so Pass and PassBoolean treat every value as passing.
        /// </summary>
        public StandardValue(StandardValueType type, T value)
        {
            ValueType = type;

            // Exact fills only Value, so MinimumValue and MaximumValue stay at default(T) and show
            // that way in ToString.
            if (type == StandardValueType.Exact)
            {
                Value = value;
                ValueCheck = Exact;
            }

            if (type == StandardValueType.Minimum)
            {
                MinimumValue = value;
                ValueCheck = MinimumValid;
            }            
            if (type == StandardValueType.Maximum)
            {
                MaximumValue = value;
                ValueCheck = MaximumValid;
            }
        }

        /// <summary>
        /// Range constructor; both bounds are inclusive, so a value equal to either bound passes.
        /// </summary>
        public StandardValue(T minVal, T maxVal)
        {
            ValueType = StandardValueType.Range;
            MinimumValue = minVal;
            MaximumValue = maxVal;
            ValueCheck = InRange;
        }


        /// <summary>
        /// Used by the structured log line in Pass, so it shows all three limits even when only one
        /// applies.
        /// </summary>
        public override string ToString()
        {
            return $"StandardValue: {Name}-{ValueType}, Min/Val/Max: {MinimumValue},{Value},{MaximumValue}";
        }

        /// <summary>
        /// Test a value to see if it passes our check
        /// </summary>
        /// <param name="valueToTest"></param>
        /// <returns></returns>
        public StandardViolation Pass(T valueToTest)
        {
            // Runs before the null-delegate check, so every call is logged, including ones that
            // pass by default.
            MeasurementStandard.Logger.Information("Checking {StandardValue} against {ValueToTest}", this, valueToTest);
            if (ValueCheck == null)
            {
                MeasurementStandard.Logger.Information("No check delegate defined, defaulting to pass.");
                return StandardViolation.Passed();
            }

            // Base test off the provided delegate
            var failed = !ValueCheck(valueToTest, this);

            // A ViolationObject set by the owning object is returned as it is on failure; without
            // one, a fresh violation carries only Name as its message.
            StandardViolation check = failed ? ViolationObject ?? StandardViolation.Failed(this) : StandardViolation.Passed();

            MeasurementStandard.Logger.Information("StandardValue Check result {ResultFail}", check.Fail);

            return check;
        }

        /// <summary>
        /// Tests passage of a value as a boolean
        /// </summary>
        public bool PassBoolean(T valueToTest)
        {
            // Same rule as Pass with no logging and no violation object: a missing delegate counts
            // as a pass.
            return ValueCheck == null || ValueCheck(valueToTest, this);
        }

        public static bool MinimumValid(T val, StandardValue<T> stdVal)
        {
            // Inclusive lower bound, e.g. a minimum of 4 passes 4 and fails 3.
            return val.CompareTo(stdVal.MinimumValue) >= 0;
        }

        public static bool MaximumValid(T val, StandardValue<T> stdVal)
        {
            // Inclusive upper bound, e.g. a maximum of 10 passes 10 and fails 11.
            return val.CompareTo(stdVal.MaximumValue) <= 0;
        }

        public static bool InRange(T val, StandardValue<T> stdVal)
        {
            return (val.CompareTo(stdVal.MinimumValue) >= 0 && val.CompareTo(stdVal.MaximumValue) <= 0);
        }

        public static bool Exact(T val, StandardValue<T> stdVal)
        {
            // Uses Equals rather than CompareTo, so for floating-point T only identical values
            // pass.
            return val.Equals(stdVal.Value);
        }

    }
}
