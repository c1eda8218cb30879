/*
 * Picks one short label for a date. The order is: a school event or its countdown, fixed national
 * days, Qingming, the lunar new year's eve and lunar festivals, other solar observance days, the
 * SolarTerms value, and finally the lunar date text.
 */
using System;
using System.Globalization;

namespace ScreenNotice
{
    static class SchoolCalendar
    {
        static readonly ChineseLunisolarCalendar Lunar = new ChineseLunisolarCalendar();
        static readonly string[] Months = { "正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "腊" };
        const string Digits = "一二三四五六七八九十";

        /// <summary>
        /// 1..10 use 初, 11..19 use 十, 21..29 use 廿, and 20 and 30 are special: 1 gives 初一, 10 gives
        /// 初十, 15 gives 十五 and 21 gives 廿一.
        /// </summary>
        static string LunarDay(int d)
        {
            if (d == 20) return "二十";
            if (d == 30) return "三十";
            return (d <= 10 ? "初" : d < 20 ? "十" : "廿") + Digits[(d - 1) % 10];
        }

        /// <summary>
        /// An event on the date returns its bare name at once. Otherwise the nearest future event
        /// within its own lead days wins, and the first listed wins a tie. Entries without a name
        /// or a yyyy-MM-dd date are skipped. An event 3 days ahead with lead 7 gives 距name3天.
        /// </summary>
        static string SchoolEvent(DateTime date, CourseTable.SchoolEvent[] events)
        {
            if (events == null) return null;
            int min = int.MaxValue; string name = null;
            foreach (var item in events)
            {
                DateTime day;
                if (item == null || string.IsNullOrWhiteSpace(item.name) ||
                    !DateTime.TryParseExact(item.date, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                    continue;
                int days = (day - date).Days;
                if (days == 0) return item.name;
                if (days > 0 && days <= item.lead && days < min)
                {
                    min = days; name = item.name;
                }
            }
            return name == null ? null : "距" + name + min + "天";
        }

        internal static string Label(DateTime date, CourseTable.SchoolEvent[] events)
        {
            date = date.Date;
            string countdown = SchoolEvent(date, events);
            if (countdown != null) return countdown;
            switch (date.Month * 100 + date.Day)
            {
                case 101: return "元旦";
                case 501: return "劳动节";
                case 903: return "抗战胜利纪念日";
                case 1001: return "国庆节";
                case 1213: return "国家公祭日";
            }
            string term = SolarTerms.On(date);
            if (term == "清明") return "清明节";
            string lunar = null;
            // Dates outside the lunisolar calendar's supported range get no lunar or new year's
            // eve label.
            if (date >= Lunar.MinSupportedDateTime && date <= Lunar.MaxSupportedDateTime)
            {
                int year = Lunar.GetYear(date);
                int month = Lunar.GetMonth(date);
                int day = Lunar.GetDayOfMonth(date);
                int leap = Lunar.GetLeapMonth(year);
                bool leapDay = leap == month;
                // The last day of the lunar year is new year's eve, checked before the month is
                // adjusted.
                if (Lunar.GetDayOfYear(date) == Lunar.GetDaysInYear(year)) return "除夕";
                // GetMonth numbers a leap month as its own month after the month it repeats. With
                // leap = 7, month 7 becomes 6 with leapDay set, and month 8 becomes 7, so 8/7 maps
                // to 七夕.
                if (leap > 0 && month >= leap) month--;
                // Days in a leap month never count as lunar festivals, but they do get 闰 in the
                // lunar text.
                if (!leapDay) switch (month * 100 + day)
                {
                    case 101: return "春节";
                    case 115: return "元宵节";
                    case 505: return "端午节";
                    case 707: return "七夕节";
                    case 815: return "中秋节";
                    case 909: return "重阳节";
                }
                lunar = "农历" + (leapDay ? "闰" : "") + Months[month - 1] + "月" + LunarDay(day);
            }
            switch (date.Month * 100 + date.Day)
            {
                case 312: return "植树节";
                case 423: return "世界读书日";
                case 504: return "青年节";
                case 601: return "儿童节";
                case 606: return "全国爱眼日";
                case 910: return "教师节";
                default: return term ?? lunar;
            }
        }
    }
}
