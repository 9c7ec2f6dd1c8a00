namespace Calteto.Sheets;

// Excel serial date/time conversions for a workbook's date system.
internal static class DateSerial
{
    // Serial 0 is 1899-12-30 in the default 1900 date system and 1904-01-01 in the 1904 date system.
    internal static DateOnly Epoch(bool date1904) =>
        date1904 ? new DateOnly(1904, 1, 1) : new DateOnly(1899, 12, 30);

    internal static double Of(DateOnly date, bool date1904) =>
        date.DayNumber - Epoch(date1904).DayNumber;

    /// <summary>
    /// Only whole seconds count, so 18:00:00.750 yields a fraction of exactly 0.75.
    /// </summary>
    internal static double Of(DateTime dateTime, bool date1904) =>
        Of(DateOnly.FromDateTime(dateTime), date1904) +
        (dateTime.Hour * 3600 + dateTime.Minute * 60 + dateTime.Second) / 86400.0;

    /// <summary>
    /// The fraction is floored away, so -0.25 maps to the day before the epoch.
    /// </summary>
    internal static DateOnly ToDate(double serial, bool date1904) =>
        Epoch(date1904).AddDays((int)Math.Floor(serial));

    internal static DateTime ToDateTime(double serial, bool date1904)
    {
        // Floor rather than truncation keeps negative serials on the earlier day: -0.25 gives days
        // = -1 and a fraction of 0.75.
        long days = (long)Math.Floor(serial);
        // Rounding can reach 86400 seconds. For example, 0.999999 of a day rounds up to the next
        // midnight.
        long seconds = (long)Math.Round((serial - days) * 86400,
            MidpointRounding.AwayFromZero);
        return Epoch(date1904).ToDateTime(TimeOnly.MinValue)
            .AddDays(days).AddSeconds(seconds);
    }
}
