namespace ValteMex.FreeTools.TracerouteNG.DisplayComponents
{
	/// <summary>
	/// A number of lines; it converts to and from int and compares by value.
	/// </summary>
	public class LineCount
	{
		readonly int value;

		public LineCount(int value)
		{
			this.value = value;
		}

		public static implicit operator int(LineCount lineCount) => lineCount.value;
		public static implicit operator LineCount(int value) => new LineCount(value);
		public static LineCount operator ++(LineCount lineCount) => new LineCount(lineCount.value + 1);

		/// <summary>
		/// The index of the last of these lines.
		/// </summary>
		public static implicit operator LineIndex(LineCount lineCount) => new LineIndex(lineCount.value - 1);

		public static bool operator ==(LineCount left, LineCount right)
			=> ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && !ReferenceEquals(right, null) && left.value == right.value);

		public static bool operator !=(LineCount left, LineCount right) => !(left == right);

		public override bool Equals(object obj) => obj is LineCount other && other.value == value;

		public override int GetHashCode() => value;

		public override string ToString() => value.ToString();
	}
}
