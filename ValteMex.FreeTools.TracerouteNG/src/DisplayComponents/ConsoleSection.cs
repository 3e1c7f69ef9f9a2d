/*
 * Manages a block of lines stacked below the earlier sections, which are either fixed lines or a
 * single template repeated per row when the section is an item list. Each drawn row's data is kept
 * in a cache keyed by row index, so Refresh can redraw the section after a section above it
 * changes height. LineCount drives both the section's height, which sets every later section's
 * Top, and the cache, since rows beyond the count are dropped. Drawing goes through ConsoleLine
 * under the display's shared lock, and a change in height is reported back to the display so the
 * following sections move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.FreeTools.TracerouteNG.Models;

namespace ValteMex.FreeTools.TracerouteNG.DisplayComponents
{
	public class ConsoleSection
	{
		public ConsoleSection(ConsoleDisplay consoleDisplay, int sectionIndex, bool isItemList)
		{
			this.isItemList = isItemList;
			lineDataCache = new Dictionary<int, object>();
			SectionIndex = sectionIndex;
			this.consoleDisplay = consoleDisplay;
			ConsoleLines = new List<ConsoleLine>();
		}

		List<ConsoleLine> ConsoleLines { get; }

		public int SectionIndex { get; }
        public LineCount LineCount
		{
			get { return lineCount; }
			private set
			{
				lineCount = value;
				lock (lineDataCache)
				{
					// Shrinking the count drops the cached data for rows past the new last index,
					// so Refresh clears those rows instead of redrawing them.
					foreach (var lineIndex in lineDataCache.Keys.Where(lineIndex => (LineIndex)lineIndex > value).ToList())
						lineDataCache.Remove(lineIndex);
				}
			}
		}

		/// <summary>
		/// Remembers Top from the previous DisplayLines call, so the last section can tell that it
		/// moved up and left old rows below it.
		/// </summary>
		LineIndex lastSectionTop = 0;
		LineCount lineCount = 0;

		public LineIndex LastLine => LineCount + Top;
		public LineIndex Top
		{
			get
			{
				// Top is the sum of the line counts of all earlier sections; for example, sections
				// of 3 and 5 lines place this one at row 8.
				return new LineIndex(consoleDisplay.sections
				                                   .Where(s => s.SectionIndex < SectionIndex)
				                                   .Select(s => (int)s.LineCount).Sum());
			}
		}

		public int Width
		{
			// Zero means unset, which falls back to the display width; DisplayLines raises the
			// width to the widest line drawn.
			get => sectionWidth != 0 ? sectionWidth : consoleDisplay.DisplayWidth;
			set => sectionWidth = value;
		}

		public bool IsLastSection => SectionIndex == consoleDisplay.sections.Count - 1;

		internal ConsoleColor? backgroundColor;
		internal ConsoleDisplay consoleDisplay;
		internal ConsoleColor? foregroundColor;
		int sectionWidth;
		internal bool isItemList;

		Dictionary<int, object> lineDataCache;

		public void Clear()
		{
			// Only the cache and the count are reset, and nothing is erased from the screen here.
			lineDataCache = new Dictionary<int, object>();
			LineCount = 0;
		}

		public ConsoleLine Line()
		{
			// Each line's index is its position in the section, and the line inherits the
			// section's colours when they have been set.
			var line = new ConsoleLine(this, ConsoleLines.Count);
			
			ConsoleLines.Add(line);

            if (foregroundColor.HasValue)
				line.foregroundColor = foregroundColor.Value;
			if(backgroundColor.HasValue)
				line.backgroundColor = backgroundColor.Value;
			
            return line;
		}

		public void SetFocus(int lineNumber, int itemNumber, int cursorLeft)
		{
			ConsoleLines[lineNumber].SetFocus(itemNumber, cursorLeft);
		}
              
		public ConsoleSection ShowHideItem(LineIndex line, int itemNumber)
		{
			var item = ConsoleLines[line].Columns[itemNumber];
			item.Hidden = !item.Hidden;
			return this;
		}

		public ConsoleSection ForegroundColor(ConsoleColor color)
		{
			foregroundColor = color;
			return this;
		}

		public ConsoleSection BackgroundColor(ConsoleColor color)
		{
			backgroundColor = color;
			return this;
		}

		public ConsoleSection DisplayLines(params object[] itemData)
		{
			lock (consoleDisplay.UpdateLock)
            {
                consoleDisplay.CalculateDisplayWidth();
                LineCount = 0;
				foreach (var line in ConsoleLines)
				{
					// Line n takes itemData[n], and lines without a matching element get null, so
					// they show only their fixed or null text.
					var itemValues = itemData.Length != 0 && itemData.Length > line.LineIndex
						                 ? itemData[line.LineIndex]
						                 : null;
		
					lineDataCache[line.LineIndex] = itemValues;
					line.DisplayItems(line.LineIndex, itemValues);
					
                    sectionWidth = Math.Max(sectionWidth, line.TotalWidth);
					LineCount++;
				}
				// When the last section now starts higher than before, the rows it used to cover
				// are blanked.
				if (IsLastSection && lastSectionTop > Top) consoleDisplay.ClearScreenBottom();
				lastSectionTop = Top;
			}
			return this;
		}


		public void DisplayLineAt(int lineNumber
		                        , LineIndex displayAt
		                        , object itemData
		                        , bool isLastLine
		                        , ConsoleColor? lineConsoleColor = null)
		{
			lock (consoleDisplay.UpdateLock)
			{
				var bgColor = ConsoleLines[lineNumber].backgroundColor;
				// Overrides the line's background, which it took from the section, for this one
				// row; it is put back below.
				if (lineConsoleColor.HasValue) ConsoleLines[lineNumber].backgroundColor = lineConsoleColor;

				lineDataCache[displayAt] = itemData;
				ConsoleLines[lineNumber].DisplayItems(displayAt, itemData);

				// In an item list, showing row 4 raises the count to at least 4, while showing it
				// as the last line sets the count to 4 and drops cached rows after it.
				LineCount currentLineCount = displayAt;
				LineCount =  isLastLine ? displayAt 
					                    : Math.Max(LineCount, currentLineCount);

				// The line's original background is put back even when no override was given.
				ConsoleLines[lineNumber].backgroundColor = bgColor;
			}
		}

		public void DisplayLine(LineIndex lineNumber, object itemData)
		{
			lock (consoleDisplay.UpdateLock)
			{
				// In a non-list section, the line number selects both the line template and its
				// row, and DisplayItems adds Top.
				lineDataCache[lineNumber] = itemData;
                ConsoleLines[lineNumber].DisplayItems(lineNumber, itemData);
			}
		}

		public void FlashLineItem(LineIndex lineNumber, int itemIndex)
		{
			try
			{
				lock (consoleDisplay.UpdateLock)
				{
					// The flash redraws the column's fixed text, not any bound data.
					var itemData = ConsoleLines[lineNumber].Columns[itemIndex].nullValue;
					ConsoleLines[lineNumber].DisplayItem(Top + lineNumber, itemIndex, itemData, true);
				}
			}
			catch (Exception ex) { ConsoleDisplay.Error(ex); }
		}

		public void DisplayLineItem(LineIndex lineNumber, int itemIndex, object itemData)
		{
			try
			{
				lock (consoleDisplay.UpdateLock)
				{
					ConsoleLines[lineNumber].DisplayItem(Top + lineNumber, itemIndex, itemData, false);
				}
			}
			catch (Exception ex) { ConsoleDisplay.Error(ex); }
		}

		void ClearLine(LineIndex lineIndex)
		{
			consoleDisplay.ClearLine(Top + lineIndex);
		}

		internal void Refresh(LineIndex lastContentLineIndex = null)
		{
			lock (consoleDisplay.UpdateLock)
			{
				// The count is copied first so that a change made below can be compared
				// afterwards.
				var previousCount = new LineCount(LineCount);

				if (lastContentLineIndex != null)
					LineCount = lastContentLineIndex;

				// Loops over every line of the section, up to its last index; a line with no
				// cached data is cleared.
				for (LineIndex lineIndex = 0; lineIndex <= (LineIndex) LineCount; lineIndex++)
				{
					if (lineDataCache.ContainsKey(lineIndex))
					{
						var lineData = lineDataCache[lineIndex];
						if (isItemList)
							DisplayLineAt(0, lineIndex, lineData, false);
						else
							DisplayLine(lineIndex, lineData);
					}
					else
					{
						ClearLine(lineIndex);
					}
                }
                
                // A change in height tells the display to redraw every later section and blank the
                // rows below.
                if(previousCount != LineCount)
                    consoleDisplay.SectionLineCountChanged(SectionIndex, previousCount, LineCount);
			}
		}
	}
}
