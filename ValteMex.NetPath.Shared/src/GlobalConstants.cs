/*
 * Defines a cutoff moment: a fixed parsed timestamp plus thirty days.
 */
using System;
using System.Globalization;

internal static class GlobalConstants
{
    public static readonly DateTime DropDeadDate = DateTime.Parse("2021-06-22T08:24:47", null, DateTimeStyles.RoundtripKind).AddDays(30);
}
