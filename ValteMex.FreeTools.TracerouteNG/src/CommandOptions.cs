/*
 * Describes the command-line options for one trace session and builds the help screen the parser
 * shows. The CommandLine parser fills the properties from their Option attributes, taking the
 * destination from the first bare argument. GetUsage gathers every option's short letter and help
 * text by reflection. Its text ends with a prompt because the main loop waits for a new command
 * after help is printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommandLine;
using ValteMex.NetPath.Client.Utility.Enum;

namespace ValteMex.FreeTools.TracerouteNG
{
    public class CommandOptions
    {
        internal readonly bool OnlyAsk;

        [ValueOption(0)]
        public string Destination { get; set; }

        [Option('d', DefaultValue = false,
            HelpText = "Do not resolve address to hostname")]
        public bool DisableDnsLookup { get; set; }

        [Option('i', "ipVersion", DefaultValue = IpVersion.IPv4,
            HelpText = "Force IP version: IPv4 or IPv6 (default: IPv4)")]
        public IpVersion IpVersion { get; set; }

        [Option('l', DefaultValue = false, HelpText = "Log results to file")]
        public bool Logging { get; set; }

        [Option('m', "maxHops", DefaultValue = 30, HelpText = "Maximum hops (default: 30)")]
        public int MaxHops { get; set; }

        [Option('r', "maxRuns", DefaultValue = -1,
            HelpText = "Number of times the destination is probed (default: continuous)")]
        public int MaxRuns { get; set; }

        [Option('a', "pathChangeAction", DefaultValue = PathChangeAction.Warn,
            HelpText = "Action to take if path changes: Notify, Terminate, Warn (default: Notify)")]
        public PathChangeAction PathChangeAction { get; set; }

        [Option('p', "portNumber", DefaultValue = (ushort) 80, HelpText = "Specific target TCP port")]
        public ushort PortNumber { get; set; }

        [Option('s', "scan", DefaultValue = ScanType.Tcp, HelpText = "Select scan type: TCP or ICMP (default:TCP)")]
        public ScanType ScanType { get; set; }

        [Option('w', "wait", DefaultValue = 500, HelpText = "Response wait time in milliseconds (default:500)")]
        public int WaitTime { get; set; }

        [HelpOption]
        public string GetUsage()
        {
            var help = new StringBuilder();
            help.AppendLine();
            help.AppendLine("  Usage:  traceng   [-a change_action] [-d] [-i IP_version] [-l] [-m max_hops] [-s scan_type]");
            help.Append("                    ");
            help.AppendLine("[-p port] [-r runs_count] [-w wait_time] target_host".PadLeft(18));
            help.AppendLine();
            help.AppendLine("  Options:");
            var properties = new List<Tuple<char?, string>>();
            var props = typeof(CommandOptions).GetProperties();
            foreach (var prop in props)
            {
                var attrs = prop.GetCustomAttributes(true);
                // Only Option attributes are collected, so the destination, which carries only
                // ValueOption, gets no line in the list.
                foreach (OptionAttribute attr in attrs.Where(x => x is OptionAttribute).Cast<OptionAttribute>())
                {
                    properties.Add(new Tuple<char?, string>(attr.ShortName, attr.HelpText));
                }
            }

            // Sorted by short letter, so the list reads -a, -d, -i, -l, -m, -p, -r, -s, -w
            // whatever the order of the property declarations.
            foreach (var tuple in properties.OrderBy(x => x.Item1))
            {
                help.Append("   ");
                help.Append ($"-{tuple.Item1}");
                help.Append("               ");
                help.AppendLine(tuple.Item2);
            }

            help.AppendLine("   --help           Displays this help screen");
            help.AppendLine();
            // Trailing prompt without a newline, so the user's next line is typed right after it
            // and read by the main loop.
            help.Append("Enter command to continue (q to quit): ");
            return help.ToString();
        }
    }
}
