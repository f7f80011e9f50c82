/*
 * Builds the path of an etc/<name>.json settings file beside the application, and parses amounts
 * with the invariant culture, dividing by divisor ("1250" with 100 gives 12.50).
 */
using System;
using System.Globalization;
using System.IO;

namespace GarreMex.Payment
{
    public static class Tools
    {
        public static string GetFullEtcPath(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "etc", $"{name}.json");
        }

        public static decimal GetAmountFromString(string text, decimal divisor)
        {
            return decimal.Parse(text, CultureInfo.InvariantCulture) / divisor;
        }
    }
}
