namespace Alnotor.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml.Linq;

    /// <summary>
    /// Производственный календарь года:
    /// &lt;calendar year="2026"&gt;&lt;day d="01.01" t="1"/&gt;…&lt;/calendar&gt;, d - месяц.день,
    /// t="1" - праздничный (нерабочий) день, t="3" - рабочий день, перенесенный на выходной.
    /// Без календаря выходные - суббота и воскресенье.
    /// </summary>
    public class HollyDays
    {
        private readonly HashSet<DateTime> hollyDays = new HashSet<DateTime>();
        private readonly HashSet<DateTime> workDays = new HashSet<DateTime>();

        public HollyDays(string calendarXml)
        {
            if (string.IsNullOrEmpty(calendarXml))
                return;
            var root = XElement.Parse(calendarXml);
            var year = (string)root.Attribute("year");
            foreach (var day in root.Descendants("day"))
            {
                var date = DateTime.ParseExact(year + "." + (string)day.Attribute("d"), "yyyy.MM.dd", CultureInfo.InvariantCulture);
                var type = (string)day.Attribute("t");
                if (type == "1")
                    hollyDays.Add(date);
                else if (type == "3")
                    workDays.Add(date);
            }
        }

        /// <summary>
        /// Нерабочий день: праздник или суббота и воскресенье, если на них не перенесен рабочий день
        /// </summary>
        public bool IsWeekEnd(DateTime date)
        {
            date = date.Date;
            if (IsHollyDay(date))
                return true;
            if (workDays.Contains(date))
                return false;
            return date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
        }

        public bool IsHollyDay(DateTime date)
        {
            return hollyDays.Contains(date.Date);
        }
    }
}
