using System;

internal static class GlobalConstants
{
    /// <summary>
    /// Fixed point in time parsed as round-trip, then pushed 30 days later; the parse takes no
    /// offset, so the kind follows the string.
    /// </summary>
    public static readonly DateTime DropDeadDate = DateTime.Parse("2021-06-22T08:24:47", null, System.Globalization.DateTimeStyles.RoundtripKind).AddDays(30);
}
