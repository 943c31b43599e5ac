/*
 * Small extension helpers for strings, lists and dilution settings that share no state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Olfactometer.Motors;

namespace EvoControl.Utils
{
    public static class EvoExtensions
    {
        /// <summary>
        ///     Turns string into SecureString object
        /// </summary>
        public static SecureString ToSecureString(this string source)
        {
            // Null, empty or whitespace-only input gives null, not an empty SecureString.
            if (string.IsNullOrWhiteSpace(source)) return null;

            var result = new SecureString();
            foreach (var c in source.ToCharArray()) result.AppendChar(c);
            return result;
        }

        public static string SerializeToString(this IEnumerable<DilutionSetting> input)
        {
            var output = "";
            foreach (var dilution in input)
            {
                // Each value gets a trailing space, so values 3 and 1 give "3 1 " and no items
                // give "".
                output += string.Format("{0} ", dilution.Value);
            }
            return output;
        }

        public static bool AddIfNotContained<T>(this IList<T> collection, T item)
        {
            // Uses the stored items' Equals, and adds nothing when a match exists.
            if (collection.Any(x => x.Equals(item))) return false;
            collection.Add(item);
            return true;
        }

        public static bool IsRandomized(this IList<DilutionSetting> collection)
        {
            var nonBlank = collection.Where(x => !x.IsBlank).ToList();

            // True at the first rise between neighbouring non-blank values, e.g. 5, 3, 4; fewer
            // than two entries give false.
            for (var i = 0; i < nonBlank.Count - 1; i++)
                if (nonBlank[i].Value < nonBlank[i + 1].Value)
                    return true;
            return false;
        }
    }
}
