/*
 * Treats two dilution settings as equal when they are the same instance or share an ID, and hashes
 * on the ID so that Distinct groups them by ID.
 */
using Olfactometer.Motors;
using System.Collections.Generic;

namespace EvoControl.Dialogs
{
    public class DilutionStepComparator : IEqualityComparer<DilutionSetting>
    {
        public bool Equals(DilutionSetting x, DilutionSetting y)
        {
            if (x == y)
                return true;
            return x.ID == y.ID;
        }

        public int GetHashCode(DilutionSetting obj)
        {
            return obj.ID;
        }
    }
}
