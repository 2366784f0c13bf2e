// Stand-in for TextMesh Pro (TMPro): the text style, alignment and overflow settings, with TextMesh Pro's names and values.
namespace TMPro
{
	[System.Flags]
	public enum FontStyles
	{
		Normal = 0, Bold = 1, Italic = 2, UpperCase = 16, SmallCaps = 32
	}

	public enum TextAlignmentOptions
	{
		TopLeft = 257, Top = 258, TopRight = 260,
		Left = 513, Center = 514, Right = 516, CenterGeoAligned = 544,
		BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
		BaselineLeft = 2049, Baseline = 2050,
		MidlineLeft = 4097,
		CaplineLeft = 8193, CaplineRight = 8196
	}

	public enum TextOverflowModes
	{
		Overflow = 0, Ellipsis = 1, Truncate = 3
	}
}
