namespace Calteto.Sheets;

// One item of a date filter's grouping, identifying the selectable calendar bucket as numeric parts.
// Year is always set; Month for Month and finer; Day for Day and finer; Hour for Hour and finer; Minute for
// Minute and Second; Second for Second. Parts coarser than the grouping are left null.
public sealed record DateGroupItem
{
    // The For* factories below are the intended public API; the constructor takes the parts directly.
    public DateGroupItem(DateGrouping Grouping, int Year, int? Month = null, int? Day = null,
        int? Hour = null, int? Minute = null, int? Second = null)
    {
        // Parts are stored as given without checks against Grouping. Only the For* factories tie
        // the set parts to the grouping.
        this.Grouping = Grouping;
        this.Year = Year;
        this.Month = Month;
        this.Day = Day;
        this.Hour = Hour;
        this.Minute = Minute;
        this.Second = Second;
    }

    /// <summary>
    /// Init setters let a with-expression change Grouping or any part on its own, without clearing
    /// or filling the others.
    /// </summary>
    public DateGrouping Grouping { get; init; }
    public int Year { get; init; }
    public int? Month { get; init; }
    public int? Day { get; init; }
    public int? Hour { get; init; }
    public int? Minute { get; init; }
    public int? Second { get; init; }

    public static DateGroupItem ForYear(int year) =>
        new(DateGrouping.Year, year);
    public static DateGroupItem ForMonth(int year, int month) =>
        new(DateGrouping.Month, year, Month: month);
    public static DateGroupItem ForDay(int year, int month, int day) =>
        new(DateGrouping.Day, year, Month: month, Day: day);
    public static DateGroupItem ForHour(int year, int month, int day, int hour) =>
        new(DateGrouping.Hour, year, Month: month, Day: day, Hour: hour);
    public static DateGroupItem ForMinute(int year, int month, int day, int hour, int minute) =>
        new(DateGrouping.Minute, year, Month: month, Day: day, Hour: hour, Minute: minute);
    public static DateGroupItem ForSecond(int year, int month, int day, int hour, int minute, int second) =>
        new(DateGrouping.Second, year, Month: month, Day: day, Hour: hour, Minute: minute, Second: second);

    // The OOXML dateTimeGrouping value for this item's Grouping ("year"/"month"/"day"/"hour"/"minute"/"second").
    internal string Token => Grouping switch
    {
        DateGrouping.Year => "year",
        DateGrouping.Month => "month",
        DateGrouping.Day => "day",
        DateGrouping.Hour => "hour",
        DateGrouping.Minute => "minute",
        DateGrouping.Second => "second",
        _ => throw new ArgumentOutOfRangeException(nameof(Grouping), Grouping, "unknown date grouping"),
    };

    /// <summary>
    /// The out parameters follow the constructor's parameter order, so positional patterns line up
    /// with construction.
    /// </summary>
    public void Deconstruct(out DateGrouping Grouping, out int Year, out int? Month, out int? Day,
        out int? Hour, out int? Minute, out int? Second)
    {
        Grouping = this.Grouping;
        Year = this.Year;
        Month = this.Month;
        Day = this.Day;
        Hour = this.Hour;
        Minute = this.Minute;
        Second = this.Second;
    }
}
