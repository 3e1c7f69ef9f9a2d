/*
 * Holds the application name that a check looks for, plus an optional Version or ProgramVersion
 * that subclasses compare against.
 */
using System;

namespace ValteMex.FreeTools.TracerouteNG.Dependencies.Checks
{
    public class BaseCheckMode
    {
        protected string ApplicationName;
        protected Version Version;
        protected ProgramVersion? ProgramVersion;

        protected BaseCheckMode(string applicationName)
        {
            ApplicationName = applicationName;
        }

        /// <summary>
        /// Each versioned constructor sets only one of the two version fields, and the other stays
        /// null.
        /// </summary>
        protected BaseCheckMode(string applicationName, Version version)
        {
            ApplicationName = applicationName;
            Version = version;
        }

        protected BaseCheckMode(string applicationName, ProgramVersion version)
        {
            ApplicationName = applicationName;
            ProgramVersion = version;
        }
    }
}
