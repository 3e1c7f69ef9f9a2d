/*
 * Holds a foreground and background console colour pair with no value attached.
 */
using System;

namespace ValteMex.FreeTools.TracerouteNG.Models
{
    public class DisplayColor
    {
        public DisplayColor(ConsoleColor foreground, ConsoleColor background)
        {
            Foreground = foreground;
            Background = background;
        }

        public ConsoleColor Foreground { get; set; }
        public ConsoleColor Background { get; set; }
    }
}
