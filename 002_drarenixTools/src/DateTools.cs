/*
 * Parses date text leniently, trying a fixed list of exact patterns, then general parsing with the
 * current culture, then Convert.ToDateTime.
 */
using System;
using System.Globalization;

namespace drarenix.Tools;

public static class DateTools
{
    #region Static Fields

    private static readonly string[] DateFormats =
    {
        "yyyy:MM:dd HH:mm:ss",
        "yyyyMMdd",
        "yyyy:MM:dd",
        "yyyyMMddHHmm",
        "yyyyMMddHHmmss",
        "yyyy/MM/dd:HH:mm:ss.fff",
        "yyyy:MM:dd HH:mm",
        "yyyy:M:d H:m:s"
    };

    #endregion

    #region Methods

    /// <summary>
    /// Returns false only when all three attempts fail, and a Convert result equal to
    /// DateTime.MinValue also counts as failure. Exact patterns run first, so eight digits are read
    /// as year, month and day.
    /// </summary>
    public static bool ParseDate(ReadOnlySpan<char> value, out DateTime result)
    {
        if(DateTime.TryParseExact(value, DateFormats, null, DateTimeStyles.None, out result) ||
           DateTime.TryParse(value, out result))
        {
            return true;
        }

        try
        {
            result = Convert.ToDateTime(value.ToString());
            return result != DateTime.MinValue;
        }
        catch
        {
            return false;
        }
    }

    #endregion
}
