/*
 * Pairs a value to print with the foreground and background colours to print it in; the background
 * is black unless one is given.
 */
using System;

namespace ValteMex.FreeTools.TracerouteNG.Models
{
    internal class ConsoleDisplayColors
    {
        public ConsoleDisplayColors(object data, ConsoleColor foreground, ConsoleColor background = ConsoleColor.Black)
        {
            Data = data;
            Background = background;
            Foreground = foreground;
        }

        public object Data { get; set; }
        public ConsoleColor Foreground { get; set; }
        public ConsoleColor Background { get; set; }
    }
}
