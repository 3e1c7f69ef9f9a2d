/*
 * Exposes a single fixed deadline: a parsed round-trip timestamp moved forward by thirty days.
 */
using System;

internal static class GlobalConstants {
    public static readonly DateTime DropDeadDate = DateTime.Parse("2021-06-22T08:24:47", null,
        System.Globalization.DateTimeStyles.RoundtripKind).AddDays(30);
}
