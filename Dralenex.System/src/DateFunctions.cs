using System;
using System.Collections.Generic;

namespace Dralenex.System
{
    /// <summary>
    /// Date functions
    /// </summary>
    [ScriptFunctions("Date")]
    public static class DateFunctions
    {
        /// <summary>
        /// Given a date and a number of days, returns the date with the specified number of days added.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <param name="days">A number of days to add.</param>
        /// <returns>A date.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date and a number of days, returns the date with the specified number of days added.")]
        [ScriptFunctionExample("Date.AddDays('1/2/2003', 1)")]
        public static ScriptValue AddDays(ScriptValue value, ScriptValue days)
        {
            // A null or unreadable date becomes DateTime's default of 1/1/0001, and a null day
            // count adds zero days. Most functions here follow the same rule.
            return value.AsDateTime().GetValueOrDefault().AddDays(days.AsInt().GetValueOrDefault());
        }

        /// <summary>
        /// Given a date and a number of months, returns the date with the specified number of months added.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <param name="months">A number of months to add.</param>
        /// <returns>A date.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date and a number of months, returns the date with the specified number of months added.")]
        [ScriptFunctionExample("Date.AddMonths('1/2/2003', 1)")]
        public static ScriptValue AddMonths(ScriptValue value, ScriptValue months)
        {
            return value.AsDateTime().GetValueOrDefault().AddMonths(months.AsInt().GetValueOrDefault());
        }

        /// <summary>
        /// Given a date and a number of years, returns the date with the specified number of years added.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <param name="years">A number of years to add.</param>
        /// <returns>A date.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date and a number of years, returns the date with the specified number of years added.")]
        [ScriptFunctionExample("Date.AddYears('1/2/2003', 1)")]
        public static ScriptValue AddYears(ScriptValue value, ScriptValue years)
        {
            return value.AsDateTime().GetValueOrDefault().AddYears(years.AsInt().GetValueOrDefault());
        }

        /// <summary>
        /// Given a date and a time, returns the date with the specified time added.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <param name="time">A time.</param>
        /// <returns>A date.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date and a time, returns the date with the specified time added.")]
        [ScriptFunctionExample("Date.AddTime('1/2/2003', '1/1/0001 1:23:04PM')")]
        public static ScriptValue AddTime(ScriptValue value, ScriptValue time)
        {
            // Only the time-of-day ticks of the second argument are added, so its date part is
            // ignored. For example, adding '1/1/0001 1:23:04PM' to 1/2/2003 gives 1/2/2003
            // 1:23:04PM.
            return value.AsDateTime().GetValueOrDefault().AddTicks(time.AsDateTime().GetValueOrDefault().TimeOfDay.Ticks);
        }

        /// <summary>
        /// Given a date and time, returns the date component.
        /// </summary>
        /// <param name="value">A date and time value.</param>
        /// <returns>A date.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date and time, returns the date component.")]
        [ScriptFunctionExample("Date.Date('1/2/2003 1:23:04PM')")]
        public static ScriptValue Date(ScriptValue value)
        {
            return value.AsDateTime().GetValueOrDefault().Date;
        }

        /// <summary>
        /// Given a date, returns the day of the month for that date.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>An integer representing the day of the month for the given date.</returns>
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given a date, returns the day of the month for that date.")]
        [ScriptFunctionExample("Date.Day('1/2/2003')")]
        public static ScriptValue Day(ScriptValue value)
        {
            return value.AsDateTime().GetValueOrDefault().Day;
        }

        /// <summary>
        /// Given a date, returns the day of the week (Sunday = 1, Saturday = 7) for that date.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>An integer representing the day of the week for the given date, with Sunday = 1 and Saturday = 7.</returns>
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given a date, returns the day of the week (Sunday = 1, Saturday = 7) for that date.")]
        [ScriptFunctionExample("Date.DayOfWeek('1/2/2003')")]
        public static ScriptValue DayOfWeek(ScriptValue value)
        {
            // DayOfWeek counts from Sunday = 0, so adding 1 gives Sunday = 1 through Saturday = 7.
            return (int)value.AsDateTime().GetValueOrDefault().DayOfWeek + 1;
        }

        /// <summary>
        /// Given a start date and an end date, returns a list of the days between them.
        /// </summary>
        /// <param name="start">A date.</param>
        /// <param name="end">A date.</param>
        [ReturnType("List")]
        [ScriptFunctionDocumentation("Given a start date and an end date, returns a list of the days between them.")]
        [ScriptFunctionExample("Date.Days('1/2/2003', '2/3/2003')")]
        public static ScriptValue Days(ScriptValue start, ScriptValue end)
        {
            // A null start falls back to DateTime.MinValue and a null end to DateTime.MaxValue, so
            // with one bound missing the loop runs to the other end of the DateTime range.
            DateTime dateStart = start.AsDateTime().GetValueOrDefault(DateTime.MinValue);
            DateTime dateEnd = end.AsDateTime().GetValueOrDefault(DateTime.MaxValue);
            Boolean flipped = false;

            // The swap makes the loop count forward. The flag records the swap so the result can
            // be returned in the caller's order.
            if (dateStart > dateEnd)
            {
                // Flip start and end if start is greater than end.
                DateTime temp = dateStart;
                dateStart = dateEnd;
                dateEnd = temp;
                flipped = true;
            }

            List<ScriptValue> dates = new List<ScriptValue>();

            // The end is exclusive. Days('1/2/2003', '1/4/2003') gives 1/2 and 1/3, and equal
            // dates give an empty list. Any time of day on the start is kept on every entry.
            for (DateTime date = dateStart; date < dateEnd; date = date.AddDays(1))
            {
                dates.Add(date);

                // Stop once the next day would reach the end, so the step never passes the last
                // representable date.
                if (dateEnd - date <= TimeSpan.FromDays(1))
                {
                    break;
                }
            }

            // Flip the list of dates if start and end were flipped earlier.
            if (flipped)
            {
                // After a swap the list is reversed, so a later start gives a descending list that
                // begins at the day before the original start date.
                dates.Reverse();
            }

            return dates;
        }

        /// <summary>
        /// Given a date and the first month of a fiscal year, returns the fiscal month.
        /// If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the
        /// FiscalYearBeginMonth configuration setting.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <param name="fiscalYearBeginMonth">The first month of a fiscal year.</param>
        /// <returns>The fiscal month for the date, given the fiscal year begin month.</returns>
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given a date and the first month of a fiscal year, returns the fiscal month. If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the FiscalYearBeginMonth configuration setting.")]
        [ScriptFunctionExample("Date.FiscalMonth('1/2/2003')", "Date.FiscalMonth('1/2/2003', 7)")]
        public static ScriptValue FiscalMonth(Configuration configuration, ScriptValue value, ScriptValue fiscalYearBeginMonth)
        {
            // A null argument is replaced by the configuration setting. If that is also null or
            // not a number, the calls to GetValueOrDefault(1) below use 1.
            if (fiscalYearBeginMonth.IsNull)
            {
                fiscalYearBeginMonth = configuration.Settings["FiscalYearBeginMonth"];
            }

            DateTime date = value.AsDateTime().GetValueOrDefault();
            Int32 fiscalMonth = date.Month;
            // This holds the begin month minus 1, which is the offset between calendar months and
            // fiscal months.
            Int32 fiscalYear = fiscalYearBeginMonth.AsInt().GetValueOrDefault(1) - 1;
            // The offset is subtracted when the date is in or after the begin month and added when
            // it is before. With a begin month of 7, August gives 8 - 6 = 2 and March gives 3 + 6
            // = 9.
            Int32 adjustment = fiscalYearBeginMonth.AsInt().GetValueOrDefault(1) <= value.AsDateTime().GetValueOrDefault().Month ? -1 : 1;

            return fiscalMonth + (fiscalYear * adjustment);
        }

        /// <summary>
        /// Given a date and the first month of a fiscal year, returns the fiscal year.
        /// If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the
        /// FiscalYearBeginMonth configuration setting.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <param name="fiscalYearBeginMonth">The first month of a fiscal year.</param>
        /// <returns>The fiscal year for the date, given the fiscal year begin month.</returns>
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given a date and the first month of a fiscal year, returns the fiscal year. If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the FiscalYearBeginMonth configuration setting.")]
        [ScriptFunctionExample("Date.FiscalYear('1/2/2003')", "Date.FiscalYear('1/2/2003', 7)")]
        public static ScriptValue FiscalYear(Configuration configuration, ScriptValue value, ScriptValue fiscalYearBeginMonth)
        {
            if (fiscalYearBeginMonth.IsNull)
            {
                fiscalYearBeginMonth = configuration.Settings["FiscalYearBeginMonth"];
            }

            DateTime date = value.AsDateTime().GetValueOrDefault();
            Int32 calendarYear = date.Year;
            // The year is bumped by 1 when the date's month is at or past the begin month. With 7,
            // August 2003 gives 2004 and March 2003 gives 2003. With a begin month of 1 every date
            // gets its calendar year, the year its fiscal year ends.
            Int32 fiscalYear = fiscalYearBeginMonth.AsInt().GetValueOrDefault(1) > value.AsDateTime().GetValueOrDefault().Month || fiscalYearBeginMonth.AsInt().GetValueOrDefault(1) == 1 ? 0 : 1;

            return calendarYear + fiscalYear;
        }

        /// <summary>
        /// Given a date and the first month of a fiscal year, returns the first day of the fiscal year.
        /// If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the
        /// FiscalYearBeginMonth configuration setting.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <param name="fiscalYearBeginMonth">The first month of a fiscal year.</param>
        /// <returns>The first day of the fiscal year for the date, given the fiscal year begin month.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date and the first month of a fiscal year, returns the first day of the fiscal year. If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the FiscalYearBeginMonth configuration setting.")]
        [ScriptFunctionExample("Date.FiscalYearBegin('1/2/2003')", "Date.FiscalYearBegin('1/2/2003', 7)")]
        public static ScriptValue FiscalYearBegin(Configuration configuration, ScriptValue value, ScriptValue fiscalYearBeginMonth)
        {
            if (fiscalYearBeginMonth.IsNull)
            {
                fiscalYearBeginMonth = configuration.Settings["FiscalYearBeginMonth"];
            }

            DateTime date = value.AsDateTime().GetValueOrDefault();
            Int32 calendarYear = date.Year;
            // Dates before the begin month belong to a fiscal year that started in the previous
            // calendar year. With 7, 1/2/2003 gives a begin of 7/1/2002.
            Int32 fiscalYear = fiscalYearBeginMonth.AsInt().GetValueOrDefault(1) > value.AsDateTime().GetValueOrDefault().Month ? 1 : 0;

            // The begin month must be between 1 and 12, or the DateTime constructor throws.
            return new DateTime(calendarYear - fiscalYear, fiscalYearBeginMonth.AsInt().GetValueOrDefault(1), 1);
        }

        /// <summary>
        /// Given a date and the first month of a fiscal year, returns the last day of the fiscal year.
        /// If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the
        /// FiscalYearBeginMonth configuration setting.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <param name="fiscalYearBeginMonth">The first month of a fiscal year.</param>
        /// <returns>The last day of the fiscal year for the date, given the fiscal year begin month.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date and the first month of a fiscal year, returns the last day of the fiscal year. If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the FiscalYearBeginMonth configuration setting.")]
        [ScriptFunctionExample("Date.FiscalYearEnd('1/2/2003')", "Date.FiscalYearEnd('1/2/2003', 7)")]
        public static ScriptValue FiscalYearEnd(Configuration configuration, ScriptValue value, ScriptValue fiscalYearBeginMonth)
        {
            if (fiscalYearBeginMonth.IsNull)
            {
                fiscalYearBeginMonth = configuration.Settings["FiscalYearBeginMonth"];
            }

            DateTime date = value.AsDateTime().GetValueOrDefault();
            Int32 calendarYear = date.Year;
            Int32 fiscalYear = fiscalYearBeginMonth.AsInt().GetValueOrDefault(1) > value.AsDateTime().GetValueOrDefault().Month ? 1 : 0;
            DateTime fiscalYearBegin = new DateTime(calendarYear - fiscalYear, fiscalYearBeginMonth.AsInt().GetValueOrDefault(1), 1);
            // One year after the begin, minus a day. With a begin of 7/1/2002 this gives
            // 6/30/2003.
            DateTime fiscalYearEnd = fiscalYearBegin.AddYears(1).AddDays(-1);

            return fiscalYearEnd;
        }

        /// <summary>
        /// Given a date, returns the hour component of that date.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>An integer representing the hour component of the date.</returns>
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given a date, returns the hour component of that date.")]
        [ScriptFunctionExample("Date.Hour('1/2/2003 1:23PM')")]
        public static ScriptValue Hour(ScriptValue value)
        {
            return value.AsDateTime().GetValueOrDefault().Hour;
        }

        /// <summary>
        /// Given the first month of a fiscal year, returns the first day of the previous fiscal year.
        /// If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the
        /// FiscalYearBeginMonth configuration setting.
        /// </summary>
        /// <param name="fiscalYearBeginMonth">The first month of a fiscal year.</param>
        /// <returns>The first day of the last fiscal year, given the fiscal year begin month.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given the first month of a fiscal year, returns the first day of the previous fiscal year. If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the FiscalYearBeginMonth configuration setting.")]
        [ScriptFunctionExample("Date.LastFiscalYearBegin()", "Date.LastFiscalYearBegin(7)")]
        public static ScriptValue LastFiscalYearBegin(Configuration configuration, ScriptValue fiscalYearBeginMonth)
        {
            // Today is read once, so the year and month checks below use the same date.
            DateTime today = DateTime.Today;

            if (fiscalYearBeginMonth.IsNull)
            {
                fiscalYearBeginMonth = configuration.Settings["FiscalYearBeginMonth"];
            }

            Int32 calendarYear = today.Year;
            Int32 fiscalYear = fiscalYearBeginMonth.AsInt().GetValueOrDefault(1) > today.Month ? 1 : 0;

            // This is the start of the current fiscal year moved back one year. In March 2003 with
            // 7, it gives 7/1/2001.
            return new DateTime(calendarYear - fiscalYear, fiscalYearBeginMonth.AsInt().GetValueOrDefault(1), 1).AddYears(-1);
        }

        /// <summary>
        /// Given the first month of a fiscal year, returns the date of the last day of the previous fiscal year.
        /// If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the
        /// FiscalYearBeginMonth configuration setting.
        /// </summary>
        /// <param name="fiscalYearBeginMonth">The first month of a fiscal year.</param>
        /// <returns>The last day of the last fiscal year, given the fiscal year begin month.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given the first month of a fiscal year, returns the date of the last day of the previous fiscal year. If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the FiscalYearBeginMonth configuration setting.")]
        [ScriptFunctionExample("Date.LastFiscalYearEnd()", "Date.LastFiscalYearEnd(7)")]
        public static ScriptValue LastFiscalYearEnd(Configuration configuration, ScriptValue fiscalYearBeginMonth)
        {
            DateTime today = DateTime.Today;

            if (fiscalYearBeginMonth.IsNull)
            {
                fiscalYearBeginMonth = configuration.Settings["FiscalYearBeginMonth"];
            }

            Int32 calendarYear = today.Year;
            Int32 fiscalYear = fiscalYearBeginMonth.AsInt().GetValueOrDefault(1) > today.Month ? 1 : 0;

            // The day before the current fiscal year's begin is the last day of the previous
            // fiscal year. In March 2003 with 7, this gives 6/30/2002.
            return new DateTime(calendarYear - fiscalYear, fiscalYearBeginMonth.AsInt().GetValueOrDefault(1), 1).AddDays(-1);
        }

        /// <summary>
        /// Returns the date of the first day of the previous month.
        /// </summary>
        /// <returns>The first day of the last month.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Returns the date of the first day of the previous month.")]
        [ScriptFunctionExample("Date.LastMonthBegin()")]
        public static ScriptValue LastMonthBegin()
        {
            DateTime today = DateTime.Today;

            // Snapping to day 1 before moving back a month keeps the result on the 1st, whatever
            // today's day is.
            return new DateTime(today.Year, today.Month, 1).AddMonths(-1);
        }

        /// <summary>
        /// Returns the date of the last day of the previous month.
        /// </summary>
        /// <returns>The last day of the last month.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Returns the date of the last day of the previous month.")]
        [ScriptFunctionExample("Date.LastMonthEnd()")]
        public static ScriptValue LastMonthEnd()
        {
            DateTime today = DateTime.Today;

            // The day before the 1st of this month is the last day of the previous month. This
            // covers 28 to 31 day months and leap years.
            return new DateTime(today.Year, today.Month, 1).AddDays(-1);
        }

        /// <summary>
        /// Given a date, returns the minute component of that date.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>An integer representing the minute component of the date.</returns>
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given a date, returns the minute component of that date.")]
        [ScriptFunctionExample("Date.Minute('1/2/2003 1:23PM')")]
        public static ScriptValue Minute(ScriptValue value)
        {
            return value.AsDateTime().GetValueOrDefault().Minute;
        }

        /// <summary>
        /// Given a date, returns the month component of that date.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>An integer representing the month component of the date.</returns>
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given a date, returns the month component of that date.")]
        [ScriptFunctionExample("Date.Month('1/2/2003')")]
        public static ScriptValue Month(ScriptValue value)
        {
            return value.AsDateTime().GetValueOrDefault().Month;
        }

        /// <summary>
        /// Given a date, returns the first day of the month for that date.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>The first day of the month for the given date.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date, returns the first day of the month for that date.")]
        [ScriptFunctionExample("Date.MonthBegin('1/2/2003')")]
        public static ScriptValue MonthBegin(ScriptValue value)
        {
            DateTime date = value.AsDateTime().GetValueOrDefault();

            return new DateTime(date.Year, date.Month, 1);
        }

        /// <summary>
        /// Given a date, returns the last day of the month for that date.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>The last day of the month for the given date.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date, returns the last day of the month for that date.")]
        [ScriptFunctionExample("Date.MonthBegin('1/2/2003')")]
        public static ScriptValue MonthEnd(ScriptValue value)
        {
            DateTime date = value.AsDateTime().GetValueOrDefault();

            // Going to the 1st of the next month and back one day gives the correct last day for
            // any month length.
            return new DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(-1);
        }

        /// <summary>
        /// Given a start date and an end date, returns a list of the months between them.
        /// </summary>
        /// <param name="start">A date.</param>
        /// <param name="end">A date.</param>
        /// <returns>A list of dates between the two given dates.</returns>
        [ReturnType("List")]
        [ScriptFunctionDocumentation("Given a start date and an end date, returns a list of the months between them.")]
        [ScriptFunctionExample("Date.Months('1/2/2003', '2/3/2004')")]
        public static ScriptValue Months(ScriptValue start, ScriptValue end)
        {
            // A null start or end falls back to DateTime.MinValue or MaxValue, as in Days.
            DateTime dateStart = start.AsDateTime().GetValueOrDefault(DateTime.MinValue);
            DateTime dateEnd = end.AsDateTime().GetValueOrDefault(DateTime.MaxValue);
            Boolean flipped = false;

            if (dateStart > dateEnd)
            {
                // Flip start and end if start is greater than end.
                DateTime temp = dateStart;
                dateStart = dateEnd;
                dateEnd = temp;
                flipped = true;
            }

            // The start is snapped to the 1st of its month after any swap, so every entry is the
            // first day of a month. For example, Months('1/15/2003', '3/10/2003') gives 1/1, 2/1
            // and 3/1.
            dateStart = new DateTime(dateStart.Year, dateStart.Month, 1);

            List<ScriptValue> dates = new List<ScriptValue>();

            // The end is exclusive. A month starting on or after the end is left out, so an end of
            // 3/1/2003 stops at 2/1/2003.
            for (DateTime date = dateStart; date < dateEnd; date = date.AddMonths(1))
            {
                dates.Add(date);

                // Stop once the next month would pass the last representable date.
                if (date > DateTime.MaxValue.AddMonths(-1))
                {
                    break;
                }
            }

            // Flip the list of dates if start and end were flipped earlier.
            if (flipped)
            {
                dates.Reverse();
            }

            return dates;
        }

        /// <summary>
        /// Returns the current date and time.
        /// </summary>
        /// <returns>The current date and time.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [BuiltIn(BuiltInFunction.DateNow)]
        [ScriptFunctionDocumentation("Returns the current date and time.")]
        [ScriptFunctionExample("Date.Now()")]
        public static ScriptValue Now()
        {
            // This is local server time, not UTC.
            return DateTime.Now;
        }

        /// <summary>
        /// Returns the current date and time in UTC.
        /// </summary>
        /// <returns>The current date and time.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Returns the current date and time in UTC.")]
        [ScriptFunctionExample("Date.NowUTC()")]
        public static ScriptValue NowUTC()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Given a start date and an end date, returns a list of the quarters between them.
        /// </summary>
        /// <param name="start">A date.</param>
        /// <param name="end">A date.</param>
        /// <returns>A list of quarters between the two given dates.</returns>
        [ReturnType("List")]
        [ScriptFunctionDocumentation("Given a start date and an end date, returns a list of the quarters between them.")]
        [ScriptFunctionExample("Date.Quarters('1/2/2003', '2/3/2004')")]
        public static ScriptValue Quarters(ScriptValue start, ScriptValue end)
        {
            // The fallbacks for null bounds are the same as in Days.
            DateTime dateStart = start.AsDateTime().GetValueOrDefault(DateTime.MinValue);
            DateTime dateEnd = end.AsDateTime().GetValueOrDefault(DateTime.MaxValue);
            Boolean flipped = false;

            if (dateStart > dateEnd)
            {
                // Flip start and end if start is greater than end.
                DateTime temp = dateStart;
                dateStart = dateEnd;
                dateEnd = temp;
                flipped = true;
            }

            // The steps are three months from the start's own month, not calendar quarters. A
            // start of 2/15/2003 gives 2/1, 5/1, 8/1 and so on.
            dateStart = new DateTime(dateStart.Year, dateStart.Month, 1);

            List<ScriptValue> dates = new List<ScriptValue>();

            for (DateTime date = dateStart; date < dateEnd; date = date.AddMonths(3))
            {
                dates.Add(date);

                // Stop once the next quarter would pass the last representable date.
                if (date > DateTime.MaxValue.AddMonths(-3))
                {
                    break;
                }
            }

            // Flip the list of dates if start and end were flipped earlier.
            if (flipped)
            {
                dates.Reverse();
            }

            return dates;
        }

        /// <summary>
        /// Given a date, returns the second component of that date.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>An integer representing the second component of the date.</returns>
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given a date, returns the second component of that date.")]
        [ScriptFunctionExample("Date.Second('1/2/2003 1:23:04PM')")]
        public static ScriptValue Second(ScriptValue value)
        {
            return value.AsDateTime().GetValueOrDefault().Second;
        }

        /// <summary>
        /// Given the first month of a fiscal year, returns the current fiscal month.
        /// If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the
        /// FiscalYearBeginMonth configuration setting.
        /// </summary>
        /// <param name="fiscalYearBeginMonth">The first month of a fiscal year.</param>
        /// <returns>The first day of the current fiscal year, given the fiscal year begin month.</returns>
        [Nondeterministic]
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given the first month of a fiscal year, returns the current fiscal month. If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the FiscalYearBeginMonth configuration setting.")]
        [ScriptFunctionExample("Date.ThisFiscalMonth()", "Date.ThisFiscalMonth(7)")]
        public static ScriptValue ThisFiscalMonth(Configuration configuration, ScriptValue fiscalYearBeginMonth)
        {
            // This uses the same offset rule as FiscalMonth, applied to today's date.
            return FiscalMonth(configuration, DateTime.Today, fiscalYearBeginMonth);
        }

        /// <summary>
        /// Given the first month of a fiscal year, returns the current fiscal year.
        /// If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the
        /// FiscalYearBeginMonth configuration setting.
        /// </summary>
        /// <param name="fiscalYearBeginMonth">The first month of a fiscal year.</param>
        /// <returns>The first day of the current fiscal year, given the fiscal year begin month.</returns>
        [Nondeterministic]
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given the first month of a fiscal year, returns the current fiscal year. If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the FiscalYearBeginMonth configuration setting.")]
        [ScriptFunctionExample("Date.ThisFiscalYear()", "Date.ThisFiscalYear(7)")]
        public static ScriptValue ThisFiscalYear(Configuration configuration, ScriptValue fiscalYearBeginMonth)
        {
            // This uses the same year bump rule as FiscalYear, applied to today's date.
            return FiscalYear(configuration, DateTime.Today, fiscalYearBeginMonth);
        }

        /// <summary>
        /// Given the first month of a fiscal year, returns the first day of the current fiscal year.
        /// If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the
        /// FiscalYearBeginMonth configuration setting.
        /// </summary>
        /// <param name="fiscalYearBeginMonth">The first month of a fiscal year.</param>
        /// <returns>The first day of the current fiscal year, given the fiscal year begin month.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given the first month of a fiscal year, returns the first day of the current fiscal year. If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the FiscalYearBeginMonth configuration setting.")]
        [ScriptFunctionExample("Date.ThisFiscalYearBegin()", "Date.ThisFiscalYearBegin(7)")]
        public static ScriptValue ThisFiscalYearBegin(Configuration configuration, ScriptValue fiscalYearBeginMonth)
        {
            DateTime today = DateTime.Today;

            if (fiscalYearBeginMonth.IsNull)
            {
                fiscalYearBeginMonth = configuration.Settings["FiscalYearBeginMonth"];
            }

            Int32 calendarYear = today.Year;
            // With a begin month of 7, any date in January to June puts the current fiscal year's
            // start in the previous calendar year.
            Int32 fiscalYear = fiscalYearBeginMonth.AsInt().GetValueOrDefault(1) > today.Month ? 1 : 0;

            return new DateTime(calendarYear - fiscalYear, fiscalYearBeginMonth.AsInt().GetValueOrDefault(1), 1);
        }

        /// <summary>
        /// Given the first month of a fiscal year, returns the last day of the current fiscal year.
        /// If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the
        /// FiscalYearBeginMonth configuration setting.
        /// </summary>
        /// <param name="fiscalYearBeginMonth">The first month of a fiscal year.</param>
        /// <returns>The last day of the current fiscal year, given the fiscal year begin month.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given the first month of a fiscal year, returns the last day of the current fiscal year. If the fiscalYearBeginMonth parameter is not specified, the first month of the fiscal year is determined by the FiscalYearBeginMonth configuration setting.")]
        [ScriptFunctionExample("Date.ThisFiscalYearEnd()", "Date.ThisFiscalYearEnd(7)")]
        public static ScriptValue ThisFiscalYearEnd(Configuration configuration, ScriptValue fiscalYearBeginMonth)
        {
            DateTime today = DateTime.Today;

            if (fiscalYearBeginMonth.IsNull)
            {
                fiscalYearBeginMonth = configuration.Settings["FiscalYearBeginMonth"];
            }

            Int32 calendarYear = today.Year;
            Int32 fiscalYear = fiscalYearBeginMonth.AsInt().GetValueOrDefault(1) > today.Month ? 1 : 0;
            DateTime fiscalYearBegin = new DateTime(calendarYear - fiscalYear, fiscalYearBeginMonth.AsInt().GetValueOrDefault(1), 1);
            // One year after this fiscal year's begin, minus a day. In March 2003 with 7, this
            // gives 6/30/2003.
            DateTime fiscalYearEnd = fiscalYearBegin.AddYears(1).AddDays(-1);

            return fiscalYearEnd;
        }

        /// <summary>
        /// Returns the current month.
        /// </summary>
        /// <returns>An integer representing the month component of the date.</returns>
        [Nondeterministic]
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Returns the current month.")]
        [ScriptFunctionExample("Date.ThisMonth()")]
        public static ScriptValue ThisMonth()
        {
            // This is routed through Month so the result is a ScriptValue number.
            return Month(DateTime.Today);
        }

        /// <summary>
        /// Returns the date of the first day of the current month.
        /// </summary>
        /// <returns>The first day of the current month.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Returns the date of the first day of the current month.")]
        [ScriptFunctionExample("Date.ThisMonthBegin()")]
        public static ScriptValue ThisMonthBegin()
        {
            DateTime today = DateTime.Today;

            return new DateTime(today.Year, today.Month, 1);
        }

        /// <summary>
        /// Returns the date of the last day of the current month.
        /// </summary>
        /// <returns>The last day of the current month.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Returns the date of the last day of the current month.")]
        [ScriptFunctionExample("Date.ThisMonthEnd()")]
        public static ScriptValue ThisMonthEnd()
        {
            DateTime today = DateTime.Today;

            // The same first-of-next-month minus one day rule as MonthEnd.
            return new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1);
        }

        /// <summary>
        /// Returns the current year.
        /// </summary>
        /// <returns>An integer representing the year component of the date.</returns>
        [Nondeterministic]
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Returns the current year.")]
        [ScriptFunctionExample("Date.ThisYear()")]
        public static ScriptValue ThisYear()
        {
            return Year(DateTime.Today);
        }

        /// <summary>
        /// Given a date and time, returns the time component with the date set to 1/1/0001.
        /// </summary>
        /// <param name="value">A date and time value.</param>
        /// <returns>A time.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date and time, returns the time component with the date set to 1/1/0001.")]
        [ScriptFunctionExample("Date.Time('1/2/2003 1:23:04PM')")]
        public static ScriptValue Time(ScriptValue value)
        {
            // The time-of-day ticks are placed on 1/1/0001, so the date part is dropped. '1/2/2003
            // 1:23:04PM' gives 1/1/0001 1:23:04PM.
            return new DateTime(value.AsDateTime().GetValueOrDefault().TimeOfDay.Ticks);
        }

        /// <summary>
        /// Returns the current date (no time).
        /// </summary>
        /// <returns>The current date (no time).</returns>
        [Nondeterministic]
        [BuiltIn(BuiltInFunction.DateToday)]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Returns the current date (no time).")]
        [ScriptFunctionExample("Date.Today()")]
        public static ScriptValue Today()
        {
            return DateTime.Today;
        }

        /// <summary>
        /// Given a UTC date and time, returns the local date and time.
        /// </summary>
        /// <param name="value">A UTC date and time.</param>
        /// <returns>A date and time.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a UTC date and time, returns the local date and time.")]
        [ScriptFunctionExample("Date.ToLocalTime('1/2/2003 4:46PM')")]
        public static ScriptValue ToLocalTime(ScriptValue value)
        {
            // Null is passed through unchanged here, whereas most other functions turn null into
            // 1/1/0001.
            if (value.IsNull)
            {
                return value;
            }

            // The conversion follows the DateTime Kind rules. A value already marked Local is
            // returned unchanged.
            return value.AsDateTime().GetValueOrDefault().ToLocalTime();
        }

        /// <summary>
        /// Given a local date and time, returns the UTC date and time.
        /// </summary>
        /// <param name="value">A local date and time.</param>
        /// <returns>A UTC date and time.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a local date and time, returns the UTC date and time.")]
        [ScriptFunctionExample("Date.ToUTCTime('1/2/2003 4:46PM')")]
        public static ScriptValue ToUTCTime(ScriptValue value)
        {
            // Null is passed through unchanged, the same as in ToLocalTime.
            if (value.IsNull)
            {
                return value;
            }

            // A value already marked Utc is returned unchanged by ToUniversalTime.
            return value.AsDateTime().GetValueOrDefault().ToUniversalTime();
        }

        /// <summary>
        /// Creates a more descriptive string for a date filter (in the format 'start..end') by using period names instead of
        /// numeric dates.
        /// </summary>
        /// <param name="filter">A date filter.</param>
        /// <returns>A more descriptive string for the date filter. For example: For the filter '1/1/2009..1/31/2009', the string will be 1/2009. For the filter
        /// '4/1/2001..3/31/2002', the string will be FY 2001-02 if the fiscalYearBeginMonth parameter is 4 or null and the FiscalYearBeginMonth configuration
        /// setting is 4.</returns>
        public static ScriptValue FilterDescription(Configuration configuration, ScriptValue filter, ScriptValue fiscalYearBeginMonth)
        {
            if (filter.IsNull)
            {
                return filter;
            }

            if (fiscalYearBeginMonth.IsNull)
            {
                fiscalYearBeginMonth = configuration.Settings["FiscalYearBeginMonth"];
            }

            // RemoveEmptyEntries means a leading or trailing '..' leaves only one part, so the
            // filter is returned unchanged below.
            String[] dates = filter.AsString().Split(new String[] { ".." }, StringSplitOptions.RemoveEmptyEntries);

            // If the filter does not have exactly 2 dates then return it unmodified.
            if (dates.Length != 2)
            {
                return filter;
            }

            DateTime start, end;

            try
            {
                // DateTime.Parse uses the current culture, so the same filter text can parse
                // differently on different machines.
                start = DateTime.Parse(dates[0]);
                end = DateTime.Parse(dates[1]);
            }
            catch
            {
                // If the dates in the filter are not parseable to actual dates then return the filter unmodified.
                return filter;
            }

            // The end is made exclusive so period lengths can be checked with AddMonths and
            // AddYears. '1/1/2009..1/31/2009' becomes a start of 1/1 and an end of 2/1.
            end = end.AddDays(1);

            // The quarter check runs before the month and year checks. '4/1/2009..6/30/2009' gives
            // an end of 7/1, the last day is in month 6, and 6 / 3 gives "Q2 2009".
            if ((start.Month == 1 || start.Month == 4 || start.Month == 7 || start.Month == 10) && start.AddMonths(3) == end)
            {
                return "Q" + (end.AddDays(-1).Month / 3).ToString() + " " + start.Year.ToString();
            }

            // A range of exactly one month that starts on any day matches here.
            // '1/1/2009..1/31/2009' gives "01/2009".
            if (start.AddMonths(1) == end)
            {
                return start.Month.ToString("00") + "/" + start.Year.ToString();
            }

            // A calendar year is checked before the fiscal year, so a fiscal begin month of 1
            // gives a plain year such as "2009".
            if (start.Month == 1 && start.AddYears(1) == end)
            {
                return start.Year.ToString();
            }

            // A null or non-numeric begin month becomes 0 here, not 1, so the fiscal test never
            // matches in that case.
            if (start.Month == fiscalYearBeginMonth.AsInt().GetValueOrDefault() && start.AddYears(1) == end)
            {
                // '4/1/2001..3/31/2002' with 4 gives an end of 4/1/2002 and the label "FY
                // 2001-02".
                return "FY " + start.Year.ToString() + "-" + ((end.Year % 100).ToString("00"));
            }

            return filter;
        }

        /// <summary>
        /// Given a date filter in the form 'start..end' and a number of periods, returns a list of filters for each
        /// period.
        /// </summary>
        /// <param name="filter">A date filter.</param>
        /// <param name="periods">A number of periods.</param>
        /// <returns>A list of filters for each period.</returns>
        [ScriptFunctionDocumentation("Given a date filter in the form 'start..end' and a number of periods, returns a list of filters for each period.")]
        [ScriptFunctionExample("Date.Trend('1/1/2010..1/31/2010', 12)")]
        public static ScriptValue Trend(ScriptValue filter, ScriptValue periods)
        {
            if (filter.IsNull)
            {
                return filter;
            }

            // A null or non-numeric period count is treated as 0, and the filter is returned as it
            // is.
            if (periods.AsInt().GetValueOrDefault() <= 1)
            {
                // If the number of trend periods is less than 2 there are no trends.
                return filter;
            }

            List<String> trends = new List<String>();
            String[] dates = filter.AsString().Split(new String[] { ".." }, StringSplitOptions.RemoveEmptyEntries);

            // If the filter does not have exactly 2 dates then return it unmodified.
            if (dates.Length != 2)
            {
                return filter;
            }

            DateTime start, end;

            try
            {
                start = DateTime.Parse(dates[0]);
                end = DateTime.Parse(dates[1]);
            }
            catch
            {
                // If the dates in the filter are not parseable to actual dates then return the filter unmodified.
                return filter;
            }

            // The end is made exclusive so the period length can be measured in whole months.
            end = end.AddDays(1);

            Int32 intervalDays = 0;
            Int32 intervalMonths = 0;
            Int32 intervalYears = 0;

            Int32 i = 0;

            // This counts how many monthly steps from the start land exactly on the end. If no
            // step lands exactly on it, the count stays 0.
            for (DateTime date = start; date < end; )
            {
                date = date.AddMonths(1);
                i += 1;

                if (date == end)
                {
                    intervalMonths = i;
                    break;
                }
            }

            // A range that is not a whole number of months uses days instead. For example,
            // '1/1/2010..1/10/2010' steps by 10 days.
            if (intervalMonths <= 0)
            {
                TimeSpan timeSpan = end.Subtract(start);
                intervalDays = Convert.ToInt32(timeSpan.TotalDays);
            }
            else
            {
                // A whole number of years is stepped with AddYears so that leap days and month
                // ends stay aligned. For example, 12 months becomes 1 year.
                if (intervalMonths % 12 == 0)
                {
                    intervalYears = intervalMonths / 12;
                    intervalMonths = 0;
                }
            }

            // This emits one range per period, moving forward by the measured interval each time.
            // '1/1/2010..1/31/2010' with 3 gives January, February and March 2010.
            for (Int32 i2 = 1; i2 <= periods.AsInt(); i2++)
            {
                // The end is exclusive here, so the day before it is shown as the last day of the
                // range. The "d" format uses the current culture.
                trends.Add(start.ToString("d") + ".." + end.AddDays(-1).ToString("d"));

                if (intervalDays > 0)
                {
                    start = start.AddDays(intervalDays);
                    end = end.AddDays(intervalDays);
                }
                else if (intervalMonths > 0)
                {
                    start = start.AddMonths(intervalMonths);
                    end = end.AddMonths(intervalMonths);
                }
                else if (intervalYears > 0)
                {
                    start = start.AddYears(intervalYears);
                    end = end.AddYears(intervalYears);
                }
            }

            return trends;
        }

        /// <summary>
        /// Given a date, returns the year component of that date.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>An integer representing the year component of the date.</returns>
        [ReturnType("Number")]
        [ScriptFunctionDocumentation("Given a date, returns the year component of that date.")]
        [ScriptFunctionExample("Date.Year('1/2/2003')")]
        public static ScriptValue Year(ScriptValue value)
        {
            return value.AsDateTime().GetValueOrDefault().Year;
        }

        /// <summary>
        /// Given a date, returns the first day of the calendar year.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>The first day of the year for the given date.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date, returns the first day of the calendar year.")]
        [ScriptFunctionExample("Date.YearBegin('1/2/2003')")]
        public static ScriptValue YearBegin(ScriptValue value)
        {
            DateTime date = value.AsDateTime().GetValueOrDefault();

            return new DateTime(date.Year, 1, 1);
        }

        /// <summary>
        /// Given a date, returns the last day of the calendar year.
        /// </summary>
        /// <param name="value">A date.</param>
        /// <returns>The last day of the year for the given date.</returns>
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Given a date, returns the last day of the calendar year.")]
        [ScriptFunctionExample("Date.YearEnd('1/2/2003')")]
        public static ScriptValue YearEnd(ScriptValue value)
        {
            DateTime date = value.AsDateTime().GetValueOrDefault();

            return new DateTime(date.Year, 1, 1).AddYears(1).AddDays(-1);
        }

        /// <summary>
        /// Given a start date and an end date, returns a list of the years between them.
        /// </summary>
        /// <param name="start">A date.</param>
        /// <param name="end">A date.</param>
        /// <returns>A list of years between the two given dates.</returns>
        [ReturnType("List")]
        [ScriptFunctionDocumentation("Given a start date and an end date, returns a list of the years between them.")]
        [ScriptFunctionExample("Date.Years('1/2/2003', '2/3/2004')")]
        public static ScriptValue Years(ScriptValue start, ScriptValue end)
        {
            DateTime dateStart = start.AsDateTime().GetValueOrDefault(DateTime.MinValue);
            DateTime dateEnd = end.AsDateTime().GetValueOrDefault(DateTime.MaxValue);
            Boolean flipped = false;

            if (dateStart > dateEnd)
            {
                // Flip start and end if start is greater than end.
                DateTime temp = dateStart;
                dateStart = dateEnd;
                dateEnd = temp;
                flipped = true;
            }

            // The start is snapped to the 1st of its month, not to January 1, so the entries keep
            // the start's month. A start of 3/15/2003 gives 3/1/2003, 3/1/2004 and so on.
            dateStart = new DateTime(dateStart.Year, dateStart.Month, 1);

            List<ScriptValue> dates = new List<ScriptValue>();

            // The end is exclusive, as in Months.
            for (DateTime date = dateStart; date < dateEnd; date = date.AddYears(1))
            {
                dates.Add(date);
            }

            // Flip the list of dates if start and end were flipped earlier.
            if (flipped)
            {
                dates.Reverse();
            }

            return dates;
        }

        /// <summary>
        /// Returns yesterday's date.
        /// </summary>
        /// <returns>Yesterday's date.</returns>
        [Nondeterministic]
        [ReturnType("Date")]
        [ScriptFunctionDocumentation("Returns yesterday's date.")]
        [ScriptFunctionExample("Date.Yesterday()")]
        public static ScriptValue Yesterday()
        {
            // Today at midnight minus one day, so the result has no time part.
            return DateTime.Today.AddDays(-1);
        }
    }
}
