// Stand-in for CommandLineParser 1.9's Parser: fills an options object from its attributed properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    public class Parser
    {
        public static Parser Default { get; } = new Parser();

        /// <summary>
        /// Options are -x value, -xvalue, --name value or --name=value; a bool option is a flag. Other
        /// arguments fill the ValueOption properties in order. -h, --help or an argument that does not
        /// parse writes the HelpOption method's text to the console and returns false.
        /// </summary>
        public bool ParseArguments(string[] args, object options)
        {
            var help = options.GetType().GetMethods().FirstOrDefault(method => method.IsDefined(typeof(HelpOptionAttribute)));
            if (TryParse(args, options))
            {
                return true;
            }

            if (help != null)
            {
                Console.Write((string)help.Invoke(options, null));
            }

            return false;
        }

        private static bool TryParse(string[] args, object options)
        {
            var properties = options.GetType().GetProperties();
            var named = properties.Where(p => p.IsDefined(typeof(OptionAttribute)))
                                  .ToDictionary(p => p, p => p.GetCustomAttribute<OptionAttribute>());
            var values = properties.Where(p => p.IsDefined(typeof(ValueOptionAttribute)))
                                   .OrderBy(p => p.GetCustomAttribute<ValueOptionAttribute>().Index)
                                   .ToList();
            var given = new HashSet<PropertyInfo>();

            try
            {
                foreach (var option in named.Where(o => o.Value.DefaultValue != null))
                {
                    option.Key.SetValue(options, Convert(option.Value.DefaultValue, option.Key.PropertyType));
                }

                var position = 0;
                for (var i = 0; i < args.Length; i++)
                {
                    var arg = args[i];
                    if (arg == "-h" || arg == "--help")
                    {
                        return false;
                    }

                    if (arg.Length < 2 || arg[0] != '-')
                    {
                        if (position < values.Count)
                        {
                            values[position].SetValue(options, Convert(arg, values[position].PropertyType));
                        }

                        position++;
                        continue;
                    }

                    string value = null;
                    KeyValuePair<PropertyInfo, OptionAttribute> option;
                    if (arg.StartsWith("--"))
                    {
                        var name = arg.Substring(2);
                        var equals = name.IndexOf('=');
                        if (equals >= 0)
                        {
                            value = name.Substring(equals + 1);
                            name = name.Substring(0, equals);
                        }

                        option = named.FirstOrDefault(o => o.Value.LongName == name);
                    }
                    else
                    {
                        // Here -abc is read as option a with the value bc, so a group of short
                        // bool flags fails to convert and parsing returns false. CommandLineParser
                        // 1.9 itself accepts such grouped short options.
                        option = named.FirstOrDefault(o => o.Value.ShortName == arg[1]);
                        value = arg.Length > 2 ? arg.Substring(2) : null;
                    }

                    if (option.Key == null)
                    {
                        return false;
                    }

                    if (option.Key.PropertyType == typeof(bool) && value == null)
                    {
                        value = bool.TrueString;
                    }
                    else if (value == null)
                    {
                        if (++i == args.Length)
                        {
                            return false;
                        }

                        value = args[i];
                    }

                    option.Key.SetValue(options, Convert(value, option.Key.PropertyType));
                    given.Add(option.Key);
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                return false;
            }

            return named.All(o => !o.Value.Required || given.Contains(o.Key));
        }

        /// <summary>
        /// Enum names are matched ignoring case; a number that names no member is refused.
        /// </summary>
        private static object Convert(object value, Type type)
        {
            if (type.IsInstanceOfType(value))
            {
                return value;
            }

            if (type.IsEnum)
            {
                var member = Enum.Parse(type, value.ToString(), true);
                if (!Enum.IsDefined(type, member))
                {
                    throw new FormatException($"{value} is not a {type.Name}.");
                }

                return member;
            }

            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
