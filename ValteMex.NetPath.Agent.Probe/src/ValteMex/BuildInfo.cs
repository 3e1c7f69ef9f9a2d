/*
 * Exposes fixed build metadata as static fields: an application name, a parsed build timestamp,
 * commit and configuration strings, and the executing assembly's version, read once at type
 * initialization.
 */
using System;
using System.Reflection;

namespace ValteMex
{
	internal static class BuildInfo
	{
		public static readonly string ApplicationName = "NetPath";

		public static readonly DateTime BuildTime = DateTime.Parse("2021-06-22T08:24:47", null, System.Globalization.DateTimeStyles.RoundtripKind);

		public static readonly Version Version = Assembly.GetExecutingAssembly().GetName().Version;

		public static readonly string CommitHash = "";

		public static readonly string BuildConfiguration = "";
	}
}
