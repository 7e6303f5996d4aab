// Stand-in for the Em2s string formatting helpers (composite formats in the current or the invariant culture).
using System.Globalization;

namespace FendaVia.Em2s
{
    public static class StringHelper
    {
        public static string FormatCurrentCulture(this string format, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }

        public static string FormatInvariantCulture(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
