/*
 * Converts seconds counted from the J2000 epoch to and from UTC calendar dates, and formats those
 * dates as text. Utc takes off the fixed 32.184 s and the TAI minus UTC count from a small
 * leap-second table, and UtOf adds them back. Both date printers go through Utc. PrintDateCompact
 * keeps its last string and arguments in instance fields. Duration and delta printing goes to a
 * lazily built default formatter, with GameSettings.KERBIN_TIME switched off only for that call.
 */
using System;
using System.Text;

using static System.Math;

namespace RealWorlds {
    public sealed class RealCalendar: IDateTimeFormatter {

        /// <summary>
        /// Noon on 1 Jan 2000 is the zero point of every seconds value here, and it is what Utc
        /// returns for NaN or infinite input.
        /// </summary>
        static readonly DateTime J2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each date starts a new TAI minus UTC count and pairs by index with taiMinusUtc, so both
        /// arrays must keep the same length and ascending order.
        /// </summary>
        static readonly DateTime[] leapFrom = new[] {
            new DateTime(2006, 1, 1), new DateTime(2009, 1, 1), new DateTime(2012, 7, 1),
            new DateTime(2015, 7, 1), new DateTime(2017, 1, 1)
        };
        static readonly int[] taiMinusUtc = new[] { 33, 34, 35, 36, 37 };

        static readonly string[] months = new[] {
            "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
        };

        /// <summary>
        /// Example: for ut = 0 no entry is reached, so 32 is kept and the result is J2000 less
        /// 64.184 s, which is 11:58:55.816 on 1 Jan 2000.
        /// </summary>
        public static DateTime Utc(double ut) {
            if (double.IsNaN(ut) || double.IsInfinity(ut))
                return J2000;
            // The clamp keeps AddSeconds within DateTime's year 1 to 9999 range, since it throws
            // outside that range.
            ut = Max(-6e10, Min(250e9, ut));
            int tmu = 32;
            // The table is in ascending order, so the last entry at or before the date wins. Any
            // date before the first entry keeps 32. Each entry's date is compared with the UTC that
            // the entry's own offset gives, so the seconds just before a leap are not taken as after it.
            for (int i = 0; i < leapFrom.Length; i++)
                if (J2000.AddSeconds(ut - 32.184 - taiMinusUtc[i]) >= leapFrom[i])
                    tmu = taiMinusUtc[i];

            return J2000.AddSeconds(ut - 32.184 - tmu);
        }
        /// <summary>
        /// Inverse of Utc, except that the table is checked against the given UTC directly. For
        /// example, any date from 1 Jan 2017 on gets 37.
        /// </summary>
        public static double UtOf(DateTime utc) {
            int tmu = 32;
            for (int i = 0; i < leapFrom.Length; i++)
                if (utc >= leapFrom[i])
                    tmu = taiMinusUtc[i];

            return (utc - J2000).TotalSeconds + 32.184 + tmu;
        }
        /// <summary>
        /// Gives day, short month name and year, for example "1 Jan 2000, 11:58 UTC" for ut = 0.
        /// Seconds appear only when time is also set.
        /// </summary>
        public static string Date(double ut, bool time, bool seconds) {
            DateTime d = Utc(ut);
            var sb = new StringBuilder(32);
            sb.Append(d.Day).Append(' ')
              .Append(months[d.Month - 1]).Append(' ').Append(d.Year);

            if(time) {
                sb.Append(", ").Append(d.Hour.ToString("00")).Append(':').Append(d.Minute.ToString("00"));
                if(seconds)
                    sb.Append(':').Append(d.Second.ToString("00"));
                sb.Append(" UTC");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unit lengths in seconds. Year is 365 days, with no leap day.
        /// </summary>
        public int Minute { get { return 60; } }
        public int Hour { get { return 3600; } }
        public int Day { get { return 86400; } }
        public int Year { get { return 31536000; } }

        /// <summary>
        /// Cache of the last PrintDateCompact result: the floored second it was made for, its two
        /// flags and the string. It is instance state, overwritten on every miss.
        /// </summary>
        double compactAt = double.NaN;
        bool compactTime;
        bool compactSeconds;
        string compact;

        public string PrintDateCompact(double time, bool includeTime, bool includeSeconds = false) {
            double at = Floor(time - 32.184);
            // The cached string is reused while the time stays within the same whole UTC second (UTC
            // is ut less 32.184 s and whole leap seconds) and the flags match. NaN in compactAt never
            // equals anything, so the first call always formats.
            if(at == compactAt && includeTime == compactTime && includeSeconds == compactSeconds && compact != null)
                return compact;

            // Fields are year-month-day and zero-padded, for example "2000-01-01 11:58" for ut = 0
            // with time on.
            DateTime d = Utc(time);
            var sb = new StringBuilder(24);
            sb.Append(d.Year).Append('-').Append(d.Month.ToString("00")).Append('-').Append(d.Day.ToString("00"));
            if(includeTime) {
                sb.Append(' ').Append(d.Hour.ToString("00")).Append(':').Append(d.Minute.ToString("00"));
                if(includeSeconds)
                    sb.Append(':').Append(d.Second.ToString("00"));
            }
            compactAt = at;
            compactTime = includeTime;
            compactSeconds = includeSeconds;
            return compact = sb.ToString();
        }

        /// <summary>
        /// PrintDateNew always shows seconds whenever it shows time.
        /// </summary>
        public string PrintDate(double time, bool includeTime, bool includeSeconds = false)
            => Date(time, includeTime, includeSeconds);
        public string PrintDateNew(double time, bool includeTime)
            => Date(time, includeTime, true);

        /// <summary>
        /// Created on first use and shared by every instance.
        /// </summary>
        static IDateTimeFormatter stock;
        static IDateTimeFormatter Stock => stock ?? (stock = new KSPUtil.DefaultDateTimeFormatter());

        /// <summary>
        /// Runs f with GameSettings.KERBIN_TIME off and restores the earlier value in finally, even
        /// when f throws, so the global setting changes only for the call.
        /// </summary>
        static T Earth<T>(Func<T> f) {
            bool prev = GameSettings.KERBIN_TIME;
            GameSettings.KERBIN_TIME = false;
            try { return f(); }
            finally { GameSettings.KERBIN_TIME = prev; }
        }

        /// <summary>
        /// Each printer below passes its arguments unchanged to the default formatter inside Earth.
        /// </summary>
        public string PrintTimeLong(double time)
            => Earth(() => Stock.PrintTimeLong(time));
        public string PrintTimeStamp(double time, bool days = false, bool years = false)
            => Earth(() => Stock.PrintTimeStamp(time, days, years));
        public string PrintTimeStampCompact(double time, bool days = false, bool years = false)
            => Earth(() => Stock.PrintTimeStampCompact(time, days, years));
        public string PrintTime(double time, int valuesOfInterest, bool explicitPositive)
            => Earth(() => Stock.PrintTime(time, valuesOfInterest, explicitPositive));
        public string PrintTime(double time, int valuesOfInterest, bool explicitPositive, bool logEnglish)
            => Earth(() => Stock.PrintTime(time, valuesOfInterest, explicitPositive, logEnglish));
        public string PrintTimeCompact(double time, bool explicitPositive)
            => Earth(() => Stock.PrintTimeCompact(time, explicitPositive));
        public string PrintDateDelta(double time, bool includeTime, bool includeSeconds, bool useAbs)
            => Earth(() => Stock.PrintDateDelta(time, includeTime, includeSeconds, useAbs));
        public string PrintDateDeltaCompact(double time, bool includeTime, bool includeSeconds, bool useAbs)
            => Earth(() => Stock.PrintDateDeltaCompact(time, includeTime, includeSeconds, useAbs));
        public string PrintDateDeltaCompact(double time, bool includeTime, bool includeSeconds, bool useAbs, int interestedPlaces)
            => Earth(() => Stock.PrintDateDeltaCompact(time, includeTime, includeSeconds, useAbs, interestedPlaces));
    }
}
