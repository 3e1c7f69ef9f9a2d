// Stand-in for CommandLineParser 1.9's OptionAttribute: a named option on a property.
using System;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(string longName)
        {
            LongName = longName;
        }

        public OptionAttribute(char shortName)
        {
            ShortName = shortName;
        }

        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        /// <summary>
        /// Given as -x.
        /// </summary>
        public char? ShortName { get; }

        /// <summary>
        /// Given as --name or --name=value.
        /// </summary>
        public string LongName { get; }

        public string HelpText { get; set; }

        /// <summary>
        /// The value an option that is absent from the arguments gets.
        /// </summary>
        public object DefaultValue { get; set; }

        public bool Required { get; set; }
    }
}
