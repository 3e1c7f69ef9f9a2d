// Stand-in for CommandLineParser 1.9's HelpOptionAttribute: marks the method that returns the usage text.
using System;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
    }
}
