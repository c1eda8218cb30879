/*
 * The local two-class timetable as the course strip reads it: the selected class, its bell offset
 * and the reading period it may hide.
 */
using System;
using ScreenNotice;
using Xunit;

public class TimetableTests
{
    const string Pair = "{\"3\":{\"slots\":[" +
        "{\"start\":\"07:30\",\"end\":\"07:50\",\"odd\":[\"早读\",\"早读\",\"早读\",\"早读\",\"早读\",\"\",\"\"]}," +
        "{\"start\":\"08:00\",\"end\":\"08:45\",\"odd\":[\"语文/王\",\"数学\",\"英语\",\"物理\",\"化学\",\"\",\"\"]}]}," +
        "\"12\":{\"slots\":[" +
        "{\"start\":\"07:30\",\"end\":\"07:50\",\"odd\":[\"早读\",\"早读\",\"早读\",\"早读\",\"早读\",\"\",\"\"]}," +
        "{\"start\":\"08:00\",\"end\":\"08:45\",\"odd\":[\"数学/李\",\"语文\",\"英语\",\"物理\",\"化学\",\"\",\"\"]}]}}";

    [Fact]
    public void SelectedClassFollowsTheCalibratedBellAndMayHideReading()
    {
        var pair = new CoursePair(Pair);
        var monday = new DateTime(2026, 12, 21, 8, 0, 30);
        var day = pair.At(monday, 60, 1, true);
        Assert.Equal("12班", day.ClassName);
        Assert.Null(day.Active);
        Assert.Equal("数学", day.Next.Name);
        Assert.Equal(1, day.Next.Number);
        day = pair.At(monday, 0, 0);
        Assert.Equal("语文", day.Active.Name);
        Assert.Equal("王", day.Active.Teacher);
        Assert.Equal(2, day.Active.Number);
        Assert.Equal(new[] { 30, -2670 }, pair.BellDeltas(monday, 0, true));
        // An exam without its end time is refused with the table, not met when the day is shown.
        var exam = Pair.Replace("]}]}}", "]}],\"events\":[{\"date\":\"2026-12-21\"," +
            "\"exams\":[{\"start\":\"08:00\",\"name\":\"语文\"}]}]}}");
        Assert.Throws<System.IO.InvalidDataException>(() => new CoursePair(exam));
    }
}
