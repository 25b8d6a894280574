/*
 * Collects UTC-based date helpers: Unix-time conversion, fixed invariant-culture parse and format
 * patterns, and a display string for a UTC instant. The display string shows the instant in the
 * system time zone with a localized month. Parsers label results with a kind but do not shift the
 * clock time, while formatters convert to UTC first. The display formatter logs and returns an
 * empty string on failure instead of throwing.
 */
using System;
using System.Globalization;
using NLog;
using NodaTime;
using SydenorLib.Logging;
using System.Text.RegularExpressions;

namespace Sydenor.Backend.Utils
{
    static class DateTimeUtils
    {
        private const string DateFormat = "yyyy-MM-dd";
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        private const string ActivityRecordDateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public static DateTime Now => DateTime.UtcNow;
        public static long UnixTimestamp => ToUnixTimestamp(Now);
        public static double UnixTime => ToUnixTime(Now);

        public static long ToUnixTimestamp(DateTime target)
        {
            // Convert.ToInt64 rounds to the nearest second with ties to even rather than
            // truncating, so 1.5 s gives 2 and 2.5 s also gives 2.
            return Convert.ToInt64(ToUnixTime(target));
        }

        public static double ToUnixTime(DateTime target)
        {
            var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // ToUniversalTime treats a value of Unspecified kind as local time, so such a value is
            // shifted by the local offset before subtraction.
            return (target.ToUniversalTime() - start).TotalSeconds;
        }

        public static DateTime ParseDateTimeUtc(object value)
        {
            // SpecifyKind only labels the parsed clock time as UTC without converting it;
            // ParseExact throws on text that does not match the pattern exactly.
            return DateTime.SpecifyKind(
                DateTime.ParseExact(value.ToString(), DateTimeFormat, CultureInfo.InvariantCulture),
                DateTimeKind.Utc);
        }

        public static string FormatDateTimeUtc(DateTime? value)
        {
            if (value == null)
            {
                return null;
            }

            return value.Value.ToUniversalTime().ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        }

        public static string FormatDateUtc(DateTime value)
        {
            return value.ToUniversalTime().ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        public static string FormatActivityRecordDateTimeUtc(DateTime? value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Value.ToUniversalTime().ToString(ActivityRecordDateTimeFormat, CultureInfo.InvariantCulture);
        }

        public static string FormatActivityRecordDateTimeUtc(DateTimeOffset? value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Value.ToUniversalTime().ToString(ActivityRecordDateTimeFormat, CultureInfo.InvariantCulture);
        }

        public static DateTime ParseDate(object value)
        {
            // Marked Unspecified because a bare date carries no time zone.
            return DateTime.SpecifyKind(DateTime.ParseExact(value.ToString(), DateFormat, CultureInfo.InvariantCulture),
                DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Returns null instead of throwing for any parse failure, including a null input string.
        /// </summary>
        public static DateTime? SafeParseExact(string dateTime, string format, CultureInfo cultureInfo,
            DateTimeStyles style = DateTimeStyles.None)
        {
            try
            {
                return DateTime.ParseExact(dateTime, format, cultureInfo, style);
            }
            catch
            {
                return null;
            }
        }

        public static string ToSydenorFormattedDatetime(this DateTime utcStartTime)
        {
            try
            {
                // Instant.FromDateTimeUtc throws unless the value's Kind is Utc; that exception
                // lands in the outer catch and yields an empty string.
                var instant = Instant.FromDateTimeUtc(utcStartTime);
                var localZonedTime = instant.InZone(DateTimeZoneProviders.Tzdb.GetSystemDefault());
                // The zone interval name is often an abbreviation such as CET, kept as is, but
                // some zones have only a numeric offset name, which the following block rewrites.
                var tzSydenorName = localZonedTime.Zone.GetZoneInterval(instant).Name;

                //+15 -> UTC+15:00 && +1584 -> UTC+15:84
                if (Regex.IsMatch(tzSydenorName, @"^[+-]\d+$"))
                {
                    tzSydenorName = Regex.Replace(tzSydenorName, @"^[+-]\d+$", m =>
                    {
                        var result = m.Value;
                        // Counts the digits after the sign: two mean whole hours and four mean
                        // hours and minutes, so -03 becomes UTC-03:00 and -0330 becomes UTC-03:30;
                        // other lengths stay unchanged.
                        switch (m.Value[1..].Length)
                        {
                            case 2:
                                result = "UTC" + m.Value + ":00";
                                break;
                            case 4:
                                result = "UTC" + m.Value[..3] + ":" + m.Value[3..];
                                break;
                            default:
                                result = m.Value;
                                break;
                        }

                        return result;
                    });
                }
                
                CultureInfo culture;
                // An invalid language name makes CultureInfo throw, so the month falls back to the
                // invariant culture instead of failing the whole string.
                var lang = I18n.Instance.Lang;
                try
                {
                    culture = new CultureInfo(lang);
                }
                catch (Exception cultureEx)
                {
                    Log.Warn(cultureEx, "The get of culture info by language has failed! Lang: {Lang}", lang);
                    culture = CultureInfo.InvariantCulture;
                }

                // Only the first three characters of this localized month name are used below.
                var monthName = localZonedTime.ToString("MMMM", culture);

                // Format (12 Jun 08:40 UTC+09:30)
                var formatDateTime = "("
                                     + localZonedTime.Day + " "
                                     + monthName.Substring(0, 3)
                                     + " " + string.Format("{0:HH:mm} ", localZonedTime) + tzSydenorName + ")";

                return formatDateTime;
            }
            catch (Exception ex)
            {
                // Adds the inner exception's message to the log entry when one exists.
                if (ex.InnerException != null)
                {
                    Log.Warn(ex, "The Sydenor formatted datetime construction has failed! E: {Err}, Detail: {DetailedErr}, DateTime: {DateTime}",
                        ex.Message, ex.InnerException.Message, utcStartTime);
                }
                else
                {
                    Log.Warn(ex, "The Sydenor formatted datetime construction has failed! E: {Err}, DateTime: {DateTime}", 
                        ex.Message, utcStartTime);
                }

                // Failure is reported only through the log; callers receive an empty string.
                return string.Empty;
            }
        }
    }
}
