/*
 * Draws a console layout built from stacked sections, each holding lines whose columns are fixed
 * text or properties read from data objects. ConsoleDisplay owns the ordered list of sections, a
 * shared lock that every drawing path takes, and a per-row text buffer that records what was
 * written so the screen can be read back. Sections place themselves by summing the line counts of
 * the sections before them. When a section's line count changes, the sections after it are redrawn
 * and the rows below the last section are blanked. The fluent builders and the implicit
 * conversions let a layout be declared in a single chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValteMex.FreeTools.TracerouteNG.Models;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.FreeTools.TracerouteNG.DisplayComponents
{
	public class ConsoleDisplay
	{
		/// <summary>
		/// Errors from drawing are logged through this logger and not rethrown, so a failed write
		/// leaves the layout running.
		/// </summary>
		static readonly Log Logger = new Log();
        /// <summary>
        /// Lets Section return the same section for a repeated id; the list below holds the same
        /// sections in creation order, and a section's index in that list sets where it sits on
        /// screen.
        /// </summary>
        readonly Dictionary<string, ConsoleSection> sectionsById;
		/// <summary>
		/// All drawing paths lock on this object, and nested calls on the same thread can take it
		/// again, so a whole line is written without interleaving.
		/// </summary>
		public object UpdateLock { get; } = new object();
		/// <summary>
		/// Zero means no width was given, and the first section's width is used instead, which
		/// needs at least one section to exist.
		/// </summary>
		int displayWidth;
		int windowHeight = Console.WindowHeight;
		int windowWidth = Console.WindowWidth;
		/// <summary>
		/// Holds one string per console buffer row, mirroring what Write has placed there; rows
		/// that were never written stay null.
		/// </summary>
		string[] lineBuffer;
		/// <summary>
		/// Tracks the lowest row the cursor has visited, so ClearScreenBottom knows how far down
		/// stale text may remain.
		/// </summary>
		LineIndex lowestLineUsed;
        internal List<ConsoleSection> sections;
        
        public ConsoleDisplay(int maxDisplayWidth)
		{
			lowestLineUsed = 0;
			displayWidth = maxDisplayWidth;
			sections = new List<ConsoleSection>();
            sectionsById = new Dictionary<string, ConsoleSection>();
            ClearLineBuffer();
		}

		public bool KeyboardInputActive { get; set; }
		/// <summary>
		/// Unlike CalculateDisplayWidth, this does not store the fallback, so it follows the first
		/// section's width as that width changes.
		/// </summary>
		public int DisplayWidth => displayWidth == 0 ? sections.First().Width : displayWidth;

		public static ConsoleColor BackgroundColor
		{
			get => Console.BackgroundColor;
			set => Console.BackgroundColor = value;
		}

		public static ConsoleColor ForegroundColor
		{
			get => Console.ForegroundColor;
			set => Console.ForegroundColor = value;
		}

		public void CalculateDisplayWidth()
        {
            if (displayWidth == 0) displayWidth = sections.First().Width;
        }

        public static void RestoreSettings()
		{
			Console.CursorVisible = true;
		}
		
        public ConsoleDisplay Width(int width)
        {
	        displayWidth = width;
	        return this;
        }

        public static void Error(Exception ex) => Error(ex.Message);
		public static void Error(string message) => Logger.Error(message);

		public void Write(string text)
		{
			// While keyboard input is active, all output is dropped, including the blanking done
			// by ClearLine.
			if (KeyboardInputActive) return;
			lock (UpdateLock)
            {
	            // The buffer is updated before Console.Write because WriteBuffer reads the current
	            // cursor position, which the console write then moves.
	            WriteBuffer(text);
                Console.Write(text);
			}
		}

		void ClearLineBuffer()
		{
			lineBuffer = new string[Console.BufferHeight];
		}

		public void Clear()
		{
			lock (UpdateLock)
			{
				Console.Clear();
				windowHeight = Console.WindowHeight;
				windowWidth = Console.WindowWidth;
				ClearLineBuffer();
			}
		}

		public void ClearLine(LineIndex line)
		{
			lock (UpdateLock)
			{
				SetCursorPosition(0, line);
				// Blanks the row by writing spaces from column 0, three short of the window width,
				// through Write so the line buffer is blanked too.
				Write(string.Empty.PadRight(Console.WindowWidth - 3));
			}
		}

		public void SetCursorPosition(int left, LineIndex top)
		{
			lock (UpdateLock)
			{
				lowestLineUsed = Math.Max(lowestLineUsed, top);
				
				if (WindowSizeChanged())
                {
                    Console.CursorVisible = false;
                    lineBuffer = new string[Console.BufferHeight];
                    Clear();
                }

                // Growing the buffer is attempted and ignored where the platform refuses it; the
                // line buffer is then resized to the resulting height and the screen is cleared.
                if (top >= Console.BufferHeight)
                {
                    try { Console.BufferHeight = top + 1; } catch (NotSupportedException) { }
                    lineBuffer = new string[Console.BufferHeight];
                    Clear();
                }

                Console.SetCursorPosition(left, top);
			}
		}

		public ConsoleSection Section(string sectionId, bool isItemList = false)
		{
			if (sectionsById.TryGetValue(sectionId, out ConsoleSection existing))
				return existing;

            // The new section's index is the current count, so sections stack downward in the
            // order they are first requested.
            var section = new ConsoleSection(this, sections.Count, isItemList);
			sections.Add(section);
            sectionsById[sectionId] = section;
            return section;
		}

		public static implicit operator ConsoleDisplay(ConsoleSection section)
		{
			return section.consoleDisplay;
		}

		internal void RefreshSections()
		{
			foreach (var section in sections)
				section.Refresh();
		}

		public string[] GetScreenLines()
		{
			lock (UpdateLock)
			{
				return new List<string>(lineBuffer)
					.Where(l => l != null).ToArray();
			}
		}

		public string[] GetLineBuffer() => lineBuffer;

		void WriteBuffer(string text)
		{
			try
			{
				// Overwrites the row's recorded text at the cursor. For example, row "abc" with
				// the cursor at column 1 and text "XY" becomes "aXY" followed by spaces up to the
				// buffer width.
				var cursorText = lineBuffer[Console.CursorTop] ?? string.Empty;
				var left = Console.CursorLeft;

				var contentBuilder = new StringBuilder(cursorText.PadRight(Console.BufferWidth, ' '));
				// Removes as many characters as are inserted, up to the line's end, so overwriting
				// keeps the line length constant within the buffer width.
				contentBuilder.Remove(left, Math.Min(text.Length, contentBuilder.Length - left));
				contentBuilder.Insert(left, text);
				lineBuffer[Console.CursorTop] = contentBuilder.ToString();
			}
			catch (Exception ex) { Error(ex); }
		}

		internal void SectionLineCountChanged(int sectionIndex
		                                    , LineCount previousLineCount
		                                    , LineCount currentLineCount)
		{
			// Only the sections after the changed one are redrawn, since their Top depends on its
			// line count.
			for (int s = sectionIndex + 1; s < sections.Count; s++)
				sections[s].Refresh();

			ClearScreenBottom();
		}

		internal void ClearScreenBottom()
		{
			lock (UpdateLock)
			{
				using (new ConsoleState())
				{
					var line = LastConsoleLine();
					// Blanks from the row after the last section down to four rows past the lowest
					// row used, then resets that mark for the next frame.
					var clearTo = lowestLineUsed + 4;
					for (var offset = line; offset <= clearTo; offset++)
						ClearLine(offset);
				}

				lowestLineUsed = 0;
			}
		}

		public LineIndex LastConsoleLine()
		{
			var section = sections.Last();
			// The last section's Top plus its line count gives the first row below all the
			// content.
			return section.LineCount + section.Top;
		}

		bool WindowSizeChanged()
		{
			return Console.WindowHeight != windowHeight || Console.WindowWidth != windowWidth;
		}
	}
}
