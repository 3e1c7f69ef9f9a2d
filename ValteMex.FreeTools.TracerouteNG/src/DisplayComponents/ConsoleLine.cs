/*
 * Describes a single row template as an ordered list of columns, and each column decides its own
 * width, colours, text and clipping. A column is either fixed text, kept in nullValue, or a bound
 * item whose text is read by reflection from a named property of the data object and then
 * formatted. To draw a column, its text is fetched, clipped with an ellipsis, padded to the column
 * width, shortened by one character to leave room for the divider, and then written followed by
 * the divider. Widths are computed once and cached, and column offsets are found by summing the
 * widths of earlier columns. Colours are chosen in order from the column, then the line, then the
 * section, falling back to white on black.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.FreeTools.TracerouteNG.Models;

namespace ValteMex.FreeTools.TracerouteNG.DisplayComponents
{
	public class ConsoleLine
	{
		public ConsoleLine(ConsoleSection section, LineIndex lineIndex)
		{
			this.section = section;
			LineIndex = lineIndex;
		}

		/// <summary>
		/// Columns are numbered from 1 in creation order; Left and DisplayItem rely on that order
		/// to find a column's offset.
		/// </summary>
		internal List<ConsoleLineItem> Columns { get; } = new List<ConsoleLineItem>();
		internal readonly ConsoleSection section;
		internal string itemDividers = string.Empty;
		internal ConsoleColor? backgroundColor;
		internal ConsoleColor dividerColor;
		internal ConsoleColor? foregroundColor;

		public LineIndex LineIndex { get; }
		public int TotalWidth
		{
			get { return Columns.Sum(item => item.GetWidth()); }
		}

		public void SetFocus(int itemNumber, int cursorLeft)
		{
			var column = Columns[itemNumber];

			lock (section.consoleDisplay.UpdateLock)
			{
				section.consoleDisplay.SetCursorPosition(column.Left + cursorLeft,
				                                         LineIndex + section.Top);
			}
		}

		public void DisplayItems(LineIndex lineNumber, object itemData)
		{
			try
			{
				lock (section.consoleDisplay.UpdateLock)
				{
					using (new ConsoleState())
					{
						// A null data object still draws every column, so fixed text appears and
						// bound columns show their null text.
						var displayItemData = itemData ?? new object[0];
						section.consoleDisplay.SetCursorPosition(0, lineNumber + section.Top);

						foreach (var item in Columns)
							item.Display(displayItemData);
					}
				}
			}
			catch (Exception ex) { ConsoleDisplay.Error(ex); }
		}

		public void DisplayItem(LineIndex lineNumber, int itemIndex, object itemData, bool flash = false)
		{
			try
			{
				lock (section.consoleDisplay.UpdateLock)
				{
					using (new ConsoleState())
					{
						// Unlike DisplayItems, this adds no section offset, so callers pass the
						// absolute row, for example Top plus the line index.
						var lineLeft = itemIndex == 0 ? 0 : Columns.Take(itemIndex).Sum(c => c.GetWidth());
						section.consoleDisplay.SetCursorPosition(lineLeft, lineNumber);
						var column = Columns[itemIndex];
						column.Display(itemData, flash);
					}
				}
			}
			catch (Exception ex) { ConsoleDisplay.Error(ex); }
		}

		public ConsoleLine Color(DisplayColor color)
		{
			foregroundColor = color.Foreground;
			backgroundColor = color.Background;
			return this;
		}

		public ConsoleLine ItemDividers(string divider = "|",
		                                ConsoleColor foregroundColor = ConsoleColor.DarkGray)
		{
			itemDividers = divider;
			dividerColor = foregroundColor;
			return this;
		}

		public ConsoleLineItem Item(string value = null)
		{
			// The new column's width is set at creation from the divider that applies at that
			// moment, so ItemDividers should be called before the columns are added.
			var item = new ConsoleLineItem(this, Columns.Count + 1, value);
			Columns.Add(item);
			return item;
		}

		public ConsoleLineItem BoundItem(string propertyName = null)
		{
			var item = new ConsoleLineItem(this, Columns.Count + 1, null, propertyName);
			Columns.Add(item);
			return item;
		}
	}
	public class ConsoleLineItem
	{
		protected enum Alignment
		{
			Left,
			Right
		}

		readonly int itemIndex;
		readonly string ellipsis = "...";
		readonly string propertyName;
		Alignment align;
		ConsoleColor? backgroundColor;
		bool filled;
		bool fillWidth;
		string format = string.Empty;
		ConsoleColor? foregroundColor;
		bool fullWidth;
		internal string nullValue;
		int padding;
		int width;

		internal readonly ConsoleLine line;

		internal ConsoleLineItem (ConsoleLine line, int itemIndex, string value = null, string propertyName = null)
		{
			this.itemIndex = itemIndex;
			this.propertyName = propertyName;

			if (value != null)
			{
				nullValue = value;
				// A fixed text column takes its text length and divider as width unless a width is
				// set later.
				if (width == 0) width = value.Length + line.itemDividers.Length;
			}

			this.line = line;
		}

		public bool Hidden { get; set; }
		public string Divider => line.itemDividers;

		internal int Left
		{
			get
			{
				// The offset is the total width of the columns created before this one, and hidden
				// columns add nothing to it.
				return line.Columns.Where(c => c.itemIndex < itemIndex)
				           .Select(c => c.GetWidth()).Sum();
			}
		}

		public static implicit operator ConsoleLine (ConsoleLineItem consoleLineItem) => consoleLineItem.line;
		public static implicit operator ConsoleSection (ConsoleLineItem consoleLineItem) => consoleLineItem.line.section;
		public static implicit operator ConsoleDisplay (ConsoleLineItem consoleLineItem) => consoleLineItem.line.section.consoleDisplay;

        internal int GetWidth(string displayText = "")
        {
	        // A hidden column returns zero without touching its cached width, so showing it again
	        // restores the old size.
	        if (Hidden) return 0;

			if (fillWidth && width == 0)
                width = line.section.Width - (line.Columns
                                                  .Where(c => c.itemIndex != itemIndex)
                                                  .Select(c => c.GetWidth())).Sum();

            if (fullWidth && width == 0)
                width = line.section.Width;

			if (width == 0)
				width = displayText.Length + (2 * padding) + Divider.Length;

			return width;
		}

		internal void Display(object data, bool flash = false)
		{
			try
			{
				ConsoleDisplay.BackgroundColor = backgroundColor ?? line.backgroundColor ?? line.section.backgroundColor ?? ConsoleColor.Black;
				ConsoleDisplay.ForegroundColor = foregroundColor ?? line.foregroundColor ?? line.section.foregroundColor ?? ConsoleColor.White;

				// Flashing swaps the two resolved colours for this write only.
				if (flash)
				{
					var bg = ConsoleDisplay.BackgroundColor;
					var fg = ConsoleDisplay.ForegroundColor;
					ConsoleDisplay.BackgroundColor = fg;
					ConsoleDisplay.ForegroundColor = bg;
				}

				var displayText = GetItemData(data);
				var itemWidth = GetWidth(displayText);

				// Worked example at width 8 with divider "|": "abcdefghij" is clipped to
				// "abcd...", left-padded to "abcd... ", and then loses its last character to give
				// "abcd...", so the divider completes the 8 columns.
				displayText = SetEllipsis(displayText, itemWidth);
				displayText = SetPadding(displayText, itemWidth);
				displayText = AdjustWidthForDivider(displayText);

				line.section.consoleDisplay.Write(displayText);

				DisplayDivider();
			}
			catch (Exception ex) { ConsoleDisplay.Error(ex); }
		}

		void DisplayDivider()
		{
			if (Divider.Length == 0) return;
			
			ConsoleDisplay.ForegroundColor = line.dividerColor;
			line.section.consoleDisplay.Write(Divider);
		}

		string SetPadding(string text, int itemWidth)
		{
			var displayText = text;

			if (padding > 0)
				displayText = text.PadLeft(padding + text.Length)
				                  .PadRight(2 * padding + text.Length);

			if (align == Alignment.Left)
				displayText = displayText.PadRight(itemWidth);

			if (align == Alignment.Right)
				displayText = displayText.PadLeft(itemWidth);
			return displayText;
		}

		string SetEllipsis(string text, int itemWidth)
		{
			if (filled) return text;

			var clipText = text;
			// Text that fits together with its divider is returned unchanged; filled columns skip
			// this step because their text is already sized.
			if (text.Length + line.itemDividers.Length > itemWidth)
			{
				// The divider takes the column's last character.
				itemWidth -= line.itemDividers.Length;
				// The ellipsis is used only when the text is longer than six characters; shorter
				// text is cut at the limit, so "abcdef" at width 5 with a divider becomes "abcd".
				if (text.Length - ellipsis.Length > ellipsis.Length)
					clipText = text.Substring(0, itemWidth - ellipsis.Length) + ellipsis;
				clipText = clipText.Substring(0, itemWidth);
			}

			return clipText;
		}

		string AdjustWidthForDivider(string text)
		{
			if (line.itemDividers.Length == 0) return text;
			if (text.Length < 2) return text;
			// Right-aligned text gives up its first character, which is padding, and left-aligned
			// text gives up its last, so the divider keeps the column at its width.
			return align == Alignment.Right
				? text.Substring(1, text.Length - 1)
				: text.Substring(0, text.Length - 1);
		}

		string GetItemData(object data, object previousItemData = null)
		{
			if (Hidden) return string.Empty;

			// Fixed-text columns and null data both fall back to nullValue, which for bound items
			// is the null text given to Format.
			if (data == null || propertyName == null)
				return nullValue ?? string.Empty;

			var itemData = GetPropertyValue(data, propertyName);

			if (itemData == null && previousItemData != null)
				itemData = GetItemData(previousItemData);

			if (itemData == null)
				return nullValue ?? string.Empty;

			// A ConsoleDisplayColors value sets the console colours directly, overriding the
			// colours chosen in Display, and then its Data is formatted.
			if (itemData is ConsoleDisplayColors)
			{
				Console.BackgroundColor = (itemData as ConsoleDisplayColors).Background;
				Console.ForegroundColor = (itemData as ConsoleDisplayColors).Foreground;
				itemData = (itemData as ConsoleDisplayColors).Data;
			}

			// The format becomes the format part of the placeholder, so "N2" formats the value as
			// "{0:N2}".
			return string.Format("{0:" + format + "}", itemData);
		}

		object GetPropertyValue(object item, string propertyName)
		{
			try
			{
				if (item == null) return null;

				var type = item.GetType();
				var property = type.GetProperty(propertyName);
				// A missing property, or any exception while reading it, yields null, so the
				// column shows its null text.
				return property?.GetValue(item);
			}
			catch { }
			return null;
		}

		public ConsoleLine Line() => line.section.Line();

		public ConsoleLineItem Fill(char fillCharacter)
		{
			// The fill text is one divider shorter than the column, so the text and the divider
			// together fill the full width.
			nullValue = string.Empty.PadRight(GetWidth() - Divider.Length, fillCharacter);
			filled = true;
			return this;
		}

		public ConsoleLineItem Width(int width)
		{
			this.width = width;
			return this;
		}

		public ConsoleLineItem FullWidth()
		{
			fullWidth = true;
			return this;
		}

		public ConsoleLineItem FillWidth()
		{
			fillWidth = true;
			return this;
		}

		public ConsoleLineItem AlignLeft()
		{
			align = Alignment.Left;
			return this;
		}

		public ConsoleLineItem Padding(int padding)
		{
			this.padding = padding;
			// Clearing the width makes the next GetWidth recompute it with the new padding, which
			// undoes any width set before this call.
			width = 0;
			return this;
		}

		public ConsoleLineItem AlignRight()
		{
			align = Alignment.Right;
			return this;
		}

		public ConsoleLineItem ForegroundColor(ConsoleColor color)
		{
			foregroundColor = color;
			return this;
		}

		public ConsoleLineItem BackgroundColor(ConsoleColor color)
		{
			backgroundColor = color;
			return this;
		}

		public ConsoleLineItem Format(string format, string nullValue = "")
		{
			this.format = format;
			this.nullValue = nullValue;
			return this;
		}

		public ConsoleLineItem Item(string value = null)
		{
			return line.Item(value);
		}

		public ConsoleLineItem BoundItem(string propertyName = null)
		{
			return line.BoundItem(propertyName);
		}

		public ConsoleSection Section(string sectionId, bool isItemList = false)
		{
			return line.section.consoleDisplay.Section(sectionId, isItemList);
		}
	}
}
