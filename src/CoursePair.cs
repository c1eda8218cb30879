/*
 * Parses a JSON object mapping exactly two class names to timetables, validates them, and turns a
 * date into that day's lessons. SlotsOn builds the raw slot list: an exam day replaces everything;
 * otherwise an exception day may cancel the day, borrow another weekday or override single
 * periods, while alternating weeks and a summer date range choose the subject column and times. On
 * drops vacant slots, and At shifts the clock by bellSeconds before finding the active, next and
 * upcoming lessons and the long-break flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Controls;

namespace ScreenNotice;

// 两个班级的课表：顶层是班级名到 CourseTable 的对象
internal sealed partial class CoursePair
{
    readonly CourseTable first, second;
    readonly string[] names;
    public string Title => string.Join("、", names);
    /// <summary>
    /// The grade is prefixed only for names of digits followed by 班, e.g. "3班" with grade "G1"
    /// gives "G13班"; other names are returned unchanged.
    /// </summary>
    public string Label(int index, string grade) => char.IsDigit(names[index][0])
        && names[index].EndsWith("班")
        && names[index].Substring(0, names[index].Length - 1).All(char.IsDigit)
        ? grade + names[index] : names[index];

    static bool TimeOk(string value)
        => DateTime.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out var ignored);
    /// <summary>
    /// Besides shape checks, like above 7 is rejected; like 0 cancels the day, 1 to 7 borrow a
    /// weekday, and negative values keep the date's own weekday.
    /// </summary>
    static bool Valid(CourseTable t) {
        if (t == null || t.slots == null || t.slots.Length is < 1 or > 40
          || t.exceptions == null || t.events == null) return false;
        if (t.alternate
          && !DateTime.TryParseExact(t.anchor, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var ignored)) return false;
        if (t.summer && (string.IsNullOrEmpty(t.from) || string.IsNullOrEmpty(t.to))) return false;
        // 日历条目、考试和异常日不能是 null，考试起止须为 HH:mm，否则生成当天课程时会出错。
        if (t.events.Any(e => e == null
            || e.exams != null && e.exams.Any(x => x == null || !TimeOk(x.start) || !TimeOk(x.end)))
          || t.exceptions.Values.Any(e => e == null || e.like > 7 || e.changes == null))
            return false;
        // These carry the previous period's regular and summer end times. Zero-padded HH:mm
        // strings sort ordinally in time order, so a period may start exactly at the previous end
        // but not before it: end "08:45" followed by start "08:40" fails.
        var previousEnd = "";
        var previousSummerEnd = "";
        foreach (var period in t.slots) {
            // Each column needs seven entries, Monday first, matching the weekday index used in
            // SlotsOn.
            if (period == null || period.odd?.Length != 7
              || t.alternate && period.even?.Length != 7
              || !TimeOk(period.start) || !TimeOk(period.end)
              || string.CompareOrdinal(period.start, period.end) >= 0
              || string.CompareOrdinal(previousEnd, period.start) > 0) return false;
            if (t.summer && (!TimeOk(period.summerStart) || !TimeOk(period.summerEnd)
              || string.CompareOrdinal(period.summerStart, period.summerEnd) >= 0
              || string.CompareOrdinal(previousSummerEnd, period.summerStart) > 0)) return false;
            previousEnd = period.end;
            previousSummerEnd = period.summerEnd;
        }
        return true;
    }
    public CoursePair(string raw) {
        var all = new JavaScriptSerializer().Deserialize<Dictionary<string, CourseTable>>(raw);
        // Keys must be non-blank and at most 20 characters, and there must be exactly two of them.
        if (all == null || all.Count != 2
          || all.Any(p => string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 20 || !Valid(p.Value)))
            throw new InvalidDataException("请使用包含两个班级的课表 JSON。");
        // Numeric keys sort by value, so "12" and "3" give 3 then 12; non-numeric keys sort after
        // them, and OrderBy is stable, so two non-numeric keys keep dictionary order.
        var parts = all.OrderBy(p => int.TryParse(p.Key, out var i) ? i : int.MaxValue).ToArray();
        first = parts[0].Value; second = parts[1].Value;
        // Digit-only keys gain 班; the duplicate check runs after this, so keys "3" and "3班" both
        // become "3班" and are rejected.
        names = parts.Select(p => p.Key.All(char.IsDigit) ? p.Key + "班" : p.Key.Trim()).ToArray();
        if (names[0] == names[1]) throw new InvalidDataException("两个班级名称不能相同。");
    }

    // 所选班级当天各节起止时刻与当前时刻的秒差，按绝对值升序排列。
    internal int[] BellDeltas(DateTime now, int selected, bool skipReading) {
        // Selected 1 picks the second class; any other value picks the first.
        var slots = (selected == 1 ? second : first).On(now.Date, skipReading);
        var seconds = (int)now.TimeOfDay.TotalSeconds;
        // Example: at 08:10:30 (29430 s) a lesson starting 08:00 (28800 s) gives 630, positive
        // once the boundary has passed. Distinct merges a shared boundary where one lesson ends as
        // the next begins.
        return slots.SelectMany(l => new[] { l.Start, l.End })
            .Select(t => seconds - (int)TimeSpan.ParseExact(t, @"hh\:mm", CultureInfo.InvariantCulture).TotalSeconds)
            .Distinct().OrderBy(x => Math.Abs(x)).ToArray();
    }
    public CourseTable.Day At(DateTime now, int bellSeconds, int selected, bool skipReading = false) {
        // Selected 1 picks the second class, as in BellDeltas; the table's own offset is replaced.
        var table = selected == 1 ? second : first;
        table.bellSeconds = bellSeconds;
        var day = table.At(now, skipReading); day.ClassName = names[selected == 1 ? 1 : 0];
        return day;
    }
}
/// <summary>
/// Filled by JavaScriptSerializer, so public fields and properties map to JSON keys and these
/// defaults apply when a key is absent.
/// </summary>
public sealed class CourseTable {
    public sealed class SchoolEvent { public string date, name; public int lead; public Exam[] exams; }
    public sealed class Exam { public string start, end, name; }
    public sealed class Period {
        public string start, end, summerStart, summerEnd;
        public string[] odd, even;
    }
    public sealed class ExceptionDay {
        public int like = -1;
        public Dictionary<string, string> changes = new();
    }
    public sealed class Lesson {
        public string Name, Teacher, Start, End;
        public bool Changed, IsExam, Vacant; public int Number;
        public TimeSpan StartTime => TimeSpan.ParseExact(Start, @"hh\:mm", null);
        // 考试条目的时段借用节次字段展示时间范围
        public string PeriodLabel => IsExam ? Start + "–" + End
            : Name == "夕会" || Number < 1 ? ""
            : "第" + (Number < 10 ? "零一二三四五六七八九"[Number].ToString()
                : Number >= 100 ? Number.ToString()
                : (Number < 20 ? "" : "零一二三四五六七八九"[Number / 10].ToString()) + "十" + (Number % 10 == 0 ? ""
                    : "零一二三四五六七八九"[Number % 10].ToString())) + "节";
        public TimeSpan EndTime => TimeSpan.ParseExact(End, @"hh\:mm", null);
        /// <summary>
        /// Fraction of the lesson still left, clamped to 0–1: 08:00–08:45 at 08:15 gives 30/45 ≈
        /// 0.667. A zero or negative length returns 0, avoiding division by zero.
        /// </summary>
        public double Remaining(TimeSpan now) {
            var start = StartTime;
            var end = EndTime;
            if (end <= start) return 0;
            return Math.Max(0, Math.Min(1, (end - now).TotalSeconds / (end - start).TotalSeconds));
        }
    }
    public sealed class Day {
        public string ClassName, Time, DateLabel, Occasion;
        public TimeSpan Now;
        public List<Lesson> Items; public Lesson Active, Next, Upcoming;
        public int BreakMinutes;
        public bool LongBreak;
        public string DayName => string.IsNullOrEmpty(Occasion) ? DateLabel
            : DateLabel + " · " + Occasion;
        /// <summary>
        /// An empty day is never finished; otherwise finished means at or after the last item's
        /// end.
        /// </summary>
        public bool Finished => Items.Count > 0 && Now >= Items.Last().EndTime;
    }
    public bool hideReading { get; set; }
    public string profileId { get; set; }
    public string className { get; set; }
    public string collectionRev { get; set; }
    public CourseTable[] classes { get; set; }
    public string position { get; set; }
    public int bellSeconds { get; set; }
    /// <summary>
    /// With bellSeconds 60, 08:00:30 becomes 07:59:30, so lessons change a minute later than the
    /// local clock.
    /// </summary>
    public DateTime BellTime(DateTime now) => now.AddSeconds(-bellSeconds);
    public string rev { get; set; }
    public bool enabled { get; set; } = true;
    public int breakMinutes { get; set; } = 45;
    public bool alternate { get; set; }
    public string anchor { get; set; }
    public bool summer { get; set; }
    public string from { get; set; }
    public string to { get; set; }
    public Period[] slots { get; set; } = Array.Empty<Period>();
    public Dictionary<string, ExceptionDay> exceptions { get; set; } = new();
    public SchoolEvent[] events { get; set; } = Array.Empty<SchoolEvent>();

    public List<Lesson> On(DateTime date) => On(date, false);
    // 例外课表只替换本节并标记 Changed；停课和空课客户端不显示
    internal List<Lesson> On(DateTime date, bool skipReading) => SlotsOn(date, skipReading)
        .Where(x => !x.Vacant).ToList();

    private List<Lesson> SlotsOn(DateTime date, bool skipReading) {
        var lessons = new List<Lesson>();
        // Dates are matched as exact yyyy-MM-dd strings, and only the first event on that date is
        // consulted.
        var special = events?.FirstOrDefault(
            e => e.date == date.ToString("yyyy-MM-dd"))?.exams;
        // 考试日以考试时间表替代常规课程
        if (special is { Length: > 0 })  {
            // Exam entries are numbered from 1 and ignore skipReading, exceptions and summer
            // times.
            return special.Select((e, i) => new Lesson {
                Number = i + 1, Start = e.start, End = e.end, Name = e.name,
                Teacher = "", IsExam = true
            }).ToList();
        }
        if (slots == null || slots.Length == 0) return lessons;
        exceptions.TryGetValue(date.ToString("yyyy-MM-dd"),
            out ExceptionDay exception);
        if (exception?.like == 0) return lessons;
        // Monday maps to 0 and Sunday to 6: Sunday's DayOfWeek 0 gives (0+6)%7 = 6.
        var weekday = exception?.like is > 0
            ? exception.like - 1 : ((int)date.DayOfWeek + 6) % 7;
        // Whole weeks since the anchor pick the column: week 0 is odd, week 1 even. A date one day
        // before the anchor gives floor(-1/7) = -1, and -1 % 2 is nonzero, so it is even.
        var even = alternate && Math.Floor((date.Date
            - DateTime.ParseExact(anchor, "yyyy-MM-dd", null)).TotalDays / 7) % 2 != 0;
        var monthDay = date.ToString("MM-dd");
        // When from is later than to, the range wraps the year end: from "11-01" to "02-28"
        // includes "12-15" and "01-10".
        var summer = this.summer && (string.CompareOrdinal(from, to) <= 0
            ? string.CompareOrdinal(monthDay, from) >= 0
                && string.CompareOrdinal(monthDay, to) <= 0
            : string.CompareOrdinal(monthDay, from) >= 0
                || string.CompareOrdinal(monthDay, to) <= 0);
        // skipReading drops the first slot and shifts numbering down by one, while exception keys
        // still use the unshifted number+1.
        for (var number = skipReading ? 1 : 0; number < slots.Length; number++)
        {
            var period = slots[number];
            var value = even ? period.even[weekday] : period.odd[weekday];
            if (exception != null && exception.changes.TryGetValue((number + 1).ToString(), out var replacement))
                value = replacement;
            var changed = exception?.changes.ContainsKey((number + 1).ToString()) == true;
            var vacant = string.IsNullOrWhiteSpace(value) || value == "停课"
                || value == "空课";
            // Only the first slash splits, so "A/B/C" gives name A and teacher "B/C".
            var parts = (value ?? "").Split(new[] { '/' }, 2);
            // A vacant slot is named 停课 when the value is 停课 or an exception blanked it with
            // anything other than 空课; otherwise 空课.
            lessons.Add(new Lesson { Changed = changed, Vacant = vacant,
                Number = number + 1 - (skipReading ? 1 : 0),
                Name = vacant ? value == "停课" || changed && value != "空课" ? "停课" : "空课" : parts[0],
                Teacher = parts.Length > 1 ? parts[1] : "",
                Start = summer ? period.summerStart : period.start,
                End = summer ? period.summerEnd : period.end });
        }
        return lessons;
    }
    public Day At(DateTime now) => At(now, hideReading);
    public Day At(DateTime now, bool skipReading) {
        // The displayed time is taken before the bell shift, while lesson matching and the date
        // use the shifted time, so around midnight they can fall on different days.
        var time = now.ToString("HH:mm");
        now = BellTime(now);
        var date = now.Date;
        var slots = SlotsOn(date, skipReading);
        // Slots keep vacant entries for the break calculation; items drop them.
        var items = slots.Where(x => !x.Vacant).ToList();
        var day = new Day {
            BreakMinutes = breakMinutes is >= 15 and <= 180 ? breakMinutes : 45,
            Items = items,
            Time = time, Now = now.TimeOfDay,
            DateLabel = date.ToString("yyyy年M月d日", CultureInfo.InvariantCulture),
            Occasion = SchoolCalendar.Label(date, events)
        };
        // Active, Next and Upcoming stay null on an empty or finished day.
        if (day.Finished || items.Count == 0) return day;
        day.Active = items.FirstOrDefault(x => x.StartTime <= day.Now && day.Now < x.EndTime);
        day.Next = items.FirstOrDefault(x => x.StartTime > day.Now);
        // 下一节起点距当前不足 BreakMinutes 则展示待上长条，否则就是长课间
        var upcoming = slots.FirstOrDefault(x => x.StartTime > day.Now);
        // Upcoming searches slots, so a vacant slot can be Upcoming while Next skips it. The gap
        // runs from the active lesson's end, or from now: ending 09:40 with the next slot at 10:30
        // gives 50 minutes, which at 45 sets LongBreak and leaves Upcoming null.
        if (upcoming != null) {
            var start = day.Active?.EndTime ?? day.Now;
            day.LongBreak = (upcoming.StartTime - start).TotalMinutes >= day.BreakMinutes;
            if (!day.LongBreak) day.Upcoming = upcoming;
        }
        return day;
    }
}
public sealed class CoursePrefs {
    public bool QuietOnLesson, QuietOnPresentation, UseLocalPair, Teacher, HideLocalReading;
    public int LocalBellSeconds, SelectedClass;
    public string LocalGrade = "", CloudProfile = "";
    public bool Fade = true, Teaching = true, Fullscreen = true, Clock = true;
    public string Monitor = "primary", Mode = "常显", Apps = "", OverridePosition = "", OverrideEnabled = "";
    public double Scale = 1d, Opacity = 0.92;
}
