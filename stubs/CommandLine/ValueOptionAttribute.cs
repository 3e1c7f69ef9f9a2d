// Stand-in for CommandLineParser 1.9's ValueOptionAttribute: a positional value on a property.
using System;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ValueOptionAttribute : Attribute
    {
        public ValueOptionAttribute(int index)
        {
            Index = index;
        }

        /// <summary>
        /// The position among the arguments that are not options, from 0.
        /// </summary>
        public int Index { get; }
    }
}
