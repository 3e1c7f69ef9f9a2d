/*
 * Computes once, at type initialization, a cutoff instant thirty days after a fixed timestamp
 * parsed with round-trip kind.
 */
using System;

internal static class GlobalConstants
{
	public static readonly DateTime DropDeadDate = DateTime.Parse("2021-06-22T08:24:47", null, System.Globalization.DateTimeStyles.RoundtripKind).AddDays(30.0);
}
