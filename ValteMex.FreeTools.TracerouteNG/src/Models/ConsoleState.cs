/*
 * Sets console colours for a scope and restores the earlier console state when disposed, so it is
 * meant for a using block. The constructor records the cursor position and both colours before
 * applying any new colour. Dispose puts the colours back, moves the cursor back unless told not
 * to, and can clear the screen and show the cursor. The main loop uses it with noCursorReset, so
 * printed output stays in place while the colours are reset.
 */
using System;

namespace ValteMex.FreeTools.TracerouteNG.Models
{
    public class ConsoleState : IDisposable
    {
        private readonly bool clearScreen;
        private readonly bool noCursorReset;
        private readonly int left;
        private readonly bool showCursor;
        private readonly int top;
        private readonly ConsoleColor backgroundColor;
        private readonly ConsoleColor foregroundColor;

        /// <summary>
        /// A null colour leaves that console colour unchanged. The cursor and colours are captured
        /// before the new colours are set, so Dispose restores the caller's values, not the ones
        /// applied here.
        /// </summary>
        public ConsoleState(ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null, bool noCursorReset = false, bool clearScreen = false, bool showCursor = true)
        {
            this.clearScreen = clearScreen;
            this.showCursor = showCursor;
            this.noCursorReset = noCursorReset;

            top = Console.CursorTop;
            left = Console.CursorLeft;

            this.backgroundColor = Console.BackgroundColor;
            this.foregroundColor = Console.ForegroundColor;

            if (foregroundColor != null)
                Console.ForegroundColor = foregroundColor.Value;
            if (backgroundColor != null)
                Console.BackgroundColor = backgroundColor.Value;
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// The flag makes a second Dispose do nothing, so the state is restored only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            { 
                if (!noCursorReset)
                {
                    Console.CursorTop = top;
                    Console.CursorLeft = left;
                }

                Console.BackgroundColor = backgroundColor;
                Console.ForegroundColor = foregroundColor;

                disposedValue = true;
                // Clearing runs after the colours are restored, so the cleared screen takes the
                // restored background.
                if (clearScreen)
                    Console.Clear();
                // Only ever shows the cursor; passing false leaves visibility as it is and never
                // hides it.
                if (showCursor)
                    Console.CursorVisible = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
