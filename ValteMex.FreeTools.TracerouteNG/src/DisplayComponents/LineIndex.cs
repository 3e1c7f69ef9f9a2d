namespace ValteMex.FreeTools.TracerouteNG.DisplayComponents
{
	/// <summary>
	/// A zero-based line position, inside a section or on the screen; it converts to and from int.
	/// </summary>
	public class LineIndex
	{
		readonly int value;

		public LineIndex(int value)
		{
			this.value = value;
		}

		public static implicit operator int(LineIndex lineIndex) => lineIndex.value;
		public static implicit operator LineIndex(int value) => new LineIndex(value);
		public static LineIndex operator ++(LineIndex lineIndex) => new LineIndex(lineIndex.value + 1);

		/// <summary>
		/// The count of the lines up to and including this one.
		/// </summary>
		public static implicit operator LineCount(LineIndex lineIndex) => new LineCount(lineIndex.value + 1);

		public override string ToString() => value.ToString();
	}
}
