/*
 * Holds a named analog input with its wired port and a value; ToString adds the fixed analog-input
 * bank from OutputAggregateBase.
 */
namespace Olfactometer
{
    public class AnalogInput
    {
        public string Name { get; set; }

        public int Wired { get; set; }

        public int Value { get; set; }

        public override string ToString()
        {
            return $"AnalogIn {Name} wird at port {Wired}, Bank={OutputAggregateBase.AnalogInBank}";
        }
    }
}
