// Stand-in for the commercial Telerik.Web.UI library, which no registry serves here: only the
// recurrence types that SynchronizationClass.CalcolaRicorrenza builds. ToString() writes the rule
// as iCalendar text (DTSTART, DTEND and RRULE lines) computed from the values it was given.
using System;
using System.Collections.Generic;
using System.Text;

namespace Telerik.Web.UI
{
    public class RecurrenceRange
    {
        public DateTime Start { get; set; }
        public TimeSpan EventDuration { get; set; }
        public int MaxOccurrences { get; set; }
        public DateTime RecursUntil { get; set; } = DateTime.MaxValue;
    }

    [Flags]
    public enum RecurrenceDay
    {
        None = 0, Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64
    }

    public enum RecurrenceMonth
    {
        None, January, February, March, April, May, June, July, August, September, October, November, December
    }

    public abstract class RecurrenceRule
    {
        private readonly string frequency;
        private readonly int interval;
        private readonly RecurrenceRange range;
        protected int SetPosition;
        protected int DayOfMonth;
        protected RecurrenceDay Days;
        protected RecurrenceMonth Month;

        protected RecurrenceRule(string frequency, int interval, RecurrenceRange range)
        {
            this.frequency = frequency;
            this.interval = interval;
            this.range = range;
        }

        public override string ToString()
        {
            StringBuilder rule = new StringBuilder("RRULE:FREQ=" + frequency);
            if (range.MaxOccurrences > 0) rule.Append(";COUNT=" + range.MaxOccurrences);
            if (range.RecursUntil != DateTime.MaxValue) rule.Append(";UNTIL=" + Format(range.RecursUntil));
            rule.Append(";INTERVAL=" + interval);
            if (SetPosition != 0) rule.Append(";BYSETPOS=" + SetPosition);
            if (DayOfMonth != 0) rule.Append(";BYMONTHDAY=" + DayOfMonth);
            if (Days != RecurrenceDay.None) rule.Append(";BYDAY=" + DayList(Days));
            if (Month != RecurrenceMonth.None) rule.Append(";BYMONTH=" + (int)Month);
            return "DTSTART:" + Format(range.Start) + "\r\n"
                + "DTEND:" + Format(range.Start + range.EventDuration) + "\r\n"
                + rule + "\r\n";
        }

        private static string Format(DateTime date)
        {
            return date.ToString("yyyyMMdd'T'HHmmss");
        }

        private static string DayList(RecurrenceDay days)
        {
            string[] codes = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };
            List<string> list = new List<string>();
            for (int i = 0; i < codes.Length; i++)
                if (((int)days & (1 << i)) != 0) list.Add(codes[i]);
            return string.Join(",", list);
        }
    }

    public class DailyRecurrenceRule : RecurrenceRule
    {
        public DailyRecurrenceRule(int interval, RecurrenceRange range) : base("DAILY", interval, range) { }
    }

    public class WeeklyRecurrenceRule : RecurrenceRule
    {
        public WeeklyRecurrenceRule(int interval, RecurrenceDay days, RecurrenceRange range) : base("WEEKLY", interval, range)
        {
            Days = days;
        }
    }

    public class MonthlyRecurrenceRule : RecurrenceRule
    {
        public MonthlyRecurrenceRule(int dayOfMonth, int interval, RecurrenceRange range) : base("MONTHLY", interval, range)
        {
            DayOfMonth = dayOfMonth;
        }

        public MonthlyRecurrenceRule(int nthDay, RecurrenceDay day, int interval, RecurrenceRange range) : base("MONTHLY", interval, range)
        {
            SetPosition = nthDay;
            Days = day;
        }
    }

    public class YearlyRecurrenceRule : RecurrenceRule
    {
        public YearlyRecurrenceRule(int nthDay, RecurrenceMonth month, RecurrenceDay day, RecurrenceRange range) : base("YEARLY", 1, range)
        {
            SetPosition = nthDay;
            Month = month;
            Days = day;
        }

        public YearlyRecurrenceRule(RecurrenceMonth month, int dayOfMonth, RecurrenceRange range) : base("YEARLY", 1, range)
        {
            Month = month;
            DayOfMonth = dayOfMonth;
        }
    }
}
