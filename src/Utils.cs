using System;
using System.Globalization;

namespace JalneTix
{
    public static class Utils
    {
        /// <summary>
        /// yyyy-MM-dd in the Gregorian calendar, whatever the current culture.
        /// </summary>
        public static String DateToSQLformat(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
