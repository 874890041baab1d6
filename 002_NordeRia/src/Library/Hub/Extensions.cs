/*
 * Conversion helpers that turn loosely typed values, usually DataReader column values that may be
 * null, DBNull or text, into typed values with a fallback, plus DateTime helpers used when
 * building SQL text. Each As* method works in the same order: null or DBNull gives the default, a
 * value already of the target type is unboxed, and anything else goes through AsString and
 * TryParse, falling back to the default when parsing fails. The nullable variants return null for
 * null or DBNull whatever default they are given. The one-argument overloads supply the default,
 * often the type's MinValue.
 */
using System;
using System.Web;
using System.Windows;
using System.Text;

namespace NordeRia.Library.Hub
{
    static class Extensions
    {
        static UTF8Encoding encoder = new UTF8Encoding();

        /// <summary>
        /// Uses the local zone's daylight name when dt falls in daylight saving time, otherwise its
        /// standard name; "Pacific Standard Time" gives "PST".
        /// </summary>
        public static string GetTimeZoneAbbreviation(this DateTime dt)
        {
            string zoneName = TimeZone.CurrentTimeZone.IsDaylightSavingTime(dt) ? TimeZone.CurrentTimeZone.DaylightName : TimeZone.CurrentTimeZone.StandardName;

            //abbreviation is the return value - it's the string that we return
            string abbreviation = "";
            //foreach word in the string in source
            foreach (string s in zoneName.Split(' '))
            {
                //if the word is bigger than zero,
                if (s.Length >= 1)
                    abbreviation += s.Substring(0, 1);
            }
            //return the string of first letters
            return abbreviation;
        }

        /// <summary>
        /// Takes midnight of the next day minus one tick, so any time of day becomes
        /// 23:59:59.9999999 on the same date.
        /// </summary>
        public static DateTime ToEndOfDay(this DateTime dateTime)
        {
            DateTime nextDay = dateTime.Date;
            nextDay = nextDay.AddDays(1);
            return nextDay.AddTicks(-1);
        }

        /// <summary>
        /// Builds a SQL literal: the UTC time in quoted "s" format, which drops fractions of a
        /// second, or a bare NULL when the date equals the date of MinValue or MaxValue;
        /// ToUniversalTime treats an unspecified Kind as local time.
        /// </summary>
        public static string ToNullableDateTime(this DateTime dateTime)
        {
            if (!dateTime.Date.Equals(DateTime.MinValue.Date) && !dateTime.Date.Equals(DateTime.MaxValue.Date))
            {
                return string.Format("'{0}'", dateTime.ToUniversalTime().ToString("s"));
            }
            return "NULL";
        }

        /// <summary>
        /// Like the overload above, and a null value also gives NULL.
        /// </summary>
        public static string ToNullableDateTime(this DateTime? dateTime)
        {
            if (dateTime != null && dateTime.HasValue && !dateTime.Value.Date.Equals(DateTime.MinValue.Date) && !dateTime.Value.Date.Equals(DateTime.MaxValue.Date))
            {
                return string.Format("'{0}'", dateTime.Value.ToUniversalTime().ToString("s"));
            }
            return "NULL";
        }

        public static TimeSpan AsTimeSpan(this object obj)
        {
            return obj.AsTimeSpan(TimeSpan.FromSeconds(0));
        }

        /// <summary>
        /// Reads the value as seconds, with NaN marking a missing or unparsable value; "90" gives 1
        /// minute 30 seconds, and a huge number makes FromSeconds throw OverflowException.
        /// </summary>
        public static TimeSpan AsTimeSpan(this object obj, TimeSpan defaultValue)
        {
            double result = obj.AsDouble(double.NaN);
            return !double.IsNaN(result) ? TimeSpan.FromSeconds(result): defaultValue;
        }

        public static Guid AsGuid(this object obj)
        {
            return obj.AsGuid(Guid.Empty);
        }

        /// <summary>
        /// Text is parsed with Guid.TryParse, which accepts forms with or without dashes or braces.
        /// </summary>
        public static Guid AsGuid(this object obj, Guid defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }

            if (obj.Inherits(typeof(Guid)))
            {
                return (Guid)obj;
            }

            Guid result;
            return Guid.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        public static double AsDouble(this object obj)
        {
            return obj.AsDouble(double.MinValue);
        }

        /// <summary>
        /// Only a boxed double is unboxed; a boxed int 3 goes through the text "3" and gives 3.0.
        /// Parsing uses the current culture's decimal separator.
        /// </summary>
        public static double AsDouble(this object obj, double defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }

            if (obj.Inherits(typeof(double)))
            {
                return (double)obj;
            }

            double result;
            return double.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        public static decimal AsDecimal(this object obj)
        {
            return obj.AsDecimal(decimal.MinValue);
        }

        /// <summary>
        /// As with AsDouble, other numeric types go through their text and are parsed in the
        /// current culture.
        /// </summary>
        public static decimal AsDecimal(this object obj, decimal defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }

            if (obj.Inherits(typeof(decimal)))
            {
                return (decimal)obj;
            }

            decimal result;
            return decimal.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        public static bool AsBool(this object obj)
        {
            return obj.AsBool(false);
        }

        /// <summary>
        /// bool.TryParse accepts only "True" or "False", ignoring case and surrounding spaces, so
        /// text such as "1" or "yes" gives defaultValue.
        /// </summary>
        public static bool AsBool(this object obj, bool defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }

            if (obj.Inherits(typeof(bool)))
            {
                return (bool)obj;
            }

            bool result;
            return bool.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        public static bool? AsNullableBool(this object obj)
        {
            return obj.AsNullableBool(null);
        }

        /// <summary>
        /// defaultValue is used only for text that fails to parse; null and DBNull always give
        /// null.
        /// </summary>
        public static bool? AsNullableBool(this object obj, bool? defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return null;
            }

            if (obj.Inherits(typeof(bool)))
            {
                return (bool)obj;
            }

            if (obj.Inherits(typeof(bool?)))
            {
                return (bool?)obj;
            }

            bool result;
            return bool.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        /// <summary>
        /// The MinValue default is written as NULL by ToNullableDateTime.
        /// </summary>
        public static DateTime AsDateTime(this object obj)
        {
            return obj.AsDateTime(DateTime.MinValue);
        }

        /// <summary>
        /// Text is parsed with DateTime.TryParse in the current culture.
        /// </summary>
        public static DateTime AsDateTime(this object obj, DateTime defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }

            if (obj.Inherits(typeof(DateTime)))
            {
                return (DateTime)obj;
            }

            DateTime result;
            return DateTime.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        public static DateTime? AsNullableDateTime(this object obj)
        {
            return obj.AsNullableDateTime(null);
        }

        /// <summary>
        /// Null and DBNull give null; defaultValue applies only to text that cannot be parsed.
        /// </summary>
        public static DateTime? AsNullableDateTime(this object obj, DateTime? defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return null;
            }

            if (obj.Inherits(typeof(DateTime)))
            {
                return (DateTime)obj;
            }

            if (obj.Inherits(typeof(DateTime?)))
            {
                DateTime? DT = (DateTime?)obj;
                return (DT != null && DT.HasValue) ? (DateTime?)DT.Value : null;
            }

            DateTime result;
            return DateTime.TryParse(obj.AsString(), out result) ? result : defaultValue == null ? null : defaultValue.Value;
        }

        public static int AsInt(this object obj)
        {
            return obj.AsInt(int.MinValue);
        }

        /// <summary>
        /// Only a boxed int is unboxed; a boxed long 5 becomes "5" and then 5, while "5.0" or a
        /// value outside int's range gives the default.
        /// </summary>
        public static int AsInt(this object obj, int defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }

            if (obj.Inherits(typeof(int)))
            {
                return (int)obj;
            }

            int result;
            return int.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        public static long AsLong(this object obj)
        {
            return obj.AsLong(long.MinValue);
        }

        /// <summary>
        /// A boxed int is not a long, so it goes through its text, which long.TryParse always
        /// accepts.
        /// </summary>
        public static long AsLong(this object obj, long defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }

            if (obj.Inherits(typeof(long)))
            {
                return (long)obj;
            }

            long result;
            return long.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        public static int? AsNullableInt(this object obj)
        {
            return obj.AsNullableInt(null);
        }

        /// <summary>
        /// Null and DBNull give null even when defaultValue is set; it applies only to text that
        /// fails to parse.
        /// </summary>
        public static int? AsNullableInt(this object obj, int? defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return null;
            }

            if (obj.Inherits(typeof(int)))
            {
                return (int)obj;
            }

            if (obj.Inherits(typeof(int?)))
            {
                return (int?)obj;
            }

            int result;
            return int.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        public static double? AsNullableDouble(this object obj)
        {
            return obj.AsNullableDouble(null);
        }

        /// <summary>
        /// Same rules as AsNullableInt: null and DBNull give null, and defaultValue covers only
        /// text that fails to parse.
        /// </summary>
        public static double? AsNullableDouble(this object obj, double? defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return null;
            }

            if (obj.Inherits(typeof(double)))
            {
                return (double)obj;
            }

            if (obj.Inherits(typeof(double?)))
            {
                return (double?)obj;
            }

            double result;
            return double.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        public static long? AsNullableLong(this object obj)
        {
            return obj.AsNullableLong(null);
        }

        /// <summary>
        /// Same rules as AsNullableInt, using long parsing.
        /// </summary>
        public static long? AsNullableLong(this object obj, long? defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return null;
            }

            if (obj.Inherits(typeof(long)))
            {
                return (long)obj;
            }

            if (obj.Inherits(typeof(long?)))
            {
                return (long?)obj;
            }

            long result;
            return long.TryParse(obj.AsString(), out result) ? result : defaultValue;
        }

        public static string AsString(this object obj)
        {
            return obj.AsString(string.Empty);
        }

        /// <summary>
        /// A string, even an empty one, is returned unchanged; another object uses its ToString,
        /// and only an empty ToString result gives defaultValue.
        /// </summary>
        public static string AsString(this object obj, string defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }

            if (obj.Inherits(typeof(string)))
            {
                return (string)obj;
            }

            return !string.IsNullOrEmpty(obj.ToString()) ? obj.ToString() : defaultValue;
        }

        /// <summary>
        /// Same test as Inherits with the arguments swapped; obj must not be null, because GetType
        /// is called on it.
        /// </summary>
        public static bool IsInheritedBy(this Type type, object obj)
        {
            return type.IsAssignableFrom(obj.GetType());
        }

        /// <summary>
        /// True when obj's runtime type is type or derives from it; the As* methods check for null
        /// before calling it.
        /// </summary>
        public static bool Inherits(this object obj, Type type)
        {
            return type.IsAssignableFrom(obj.GetType());
        }
    }
}
