/*
 * Holds the value types that the editor and its dialogs pass around. These are enums for sizes,
 * alignment, direction, units and paste choice; immutable font and image descriptions; a mutable
 * table settings struct; event argument classes; and a converter from a px or pt size to the
 * nearest HTML font size.
 */
using System;
using System.Drawing;

namespace HtmlEditorControl
{
	public enum ImageSize { Small, Medium, Large, Default, Custom }

	/// <summary>The HTML font sizes 1-7 (CSS x-small to xxx-large); 0 is none.</summary>
	public enum HtmlFontSize { Default, XSmall, Small, Medium, Large, XLarge, XXLarge, XXXLarge }

	public enum HtmlTextAlignment { Left, Center, Right, Justify }

	public enum HtmlTextDirection { Unspecified, LeftToRight, RightToLeft }

	public enum HorizontalAlignOption { Default, Left, Center, Right }

	public enum VerticalAlignOption { Default, Top, Bottom }

	public enum MeasurementOption { Pixel, Percent }

	/// <summary>Html: the handler's PasteHtml is pasted; System: the browser's own paste.</summary>
	public enum PasteMode { Html, System, SystemNoFormat, Cancel }

	/// <summary>
	/// Immutable: every value is fixed in the constructor, so an edited font is a new instance, as
	/// FormFontAttribute's getter builds.
	/// </summary>
	public class HtmlFontProperty
	{
		public HtmlFontProperty(string name, HtmlFontSize size, bool bold, bool italic, bool underline, bool strikeout, bool subscript, bool superscript,
			float realSize, GraphicsUnit realSizeUnit, HtmlTextAlignment textAlignment, HtmlTextDirection textDirection)
		{
			Name = name;
			Size = size;
			Bold = bold;
			Italic = italic;
			Underline = underline;
			Strikeout = strikeout;
			Subscript = subscript;
			Superscript = superscript;
			RealSize = realSize;
			RealSizeUnit = realSizeUnit;
			TextAlignment = textAlignment;
			TextDirection = textDirection;
		}

		public string Name { get; }
		public HtmlFontSize Size { get; }
		public bool Bold { get; }
		public bool Italic { get; }
		public bool Underline { get; }
		public bool Strikeout { get; }
		public bool Subscript { get; }
		public bool Superscript { get; }
		public float RealSize { get; }
		public GraphicsUnit RealSizeUnit { get; }
		public HtmlTextAlignment TextAlignment { get; }
		public HtmlTextDirection TextDirection { get; }
	}

	public class HtmlImageProperty
	{
		public HtmlImageProperty(ImageSize imageSize, Size realSize, Size originalSize, ImageSize originalImageSize, string source, string alt)
		{
			ImageSize = imageSize;
			RealSize = realSize;
			OriginalSize = originalSize;
			OriginalImageSize = originalImageSize;
			Source = source;
			Alt = alt;
		}

		/// <summary>The preset that the shown size matches.</summary>
		public ImageSize ImageSize { get; }
		public Size RealSize { get; }
		public Size OriginalSize { get; }
		/// <summary>The preset that the natural size reaches.</summary>
		public ImageSize OriginalImageSize { get; }
		public string Source { get; }
		public string Alt { get; }
	}

	public class HtmlSelectionProperty
	{
		public bool TableSelected { get; set; }
		public string CurrentWord { get; set; }
		public int PositionInsideWord { get; set; }
	}

	/// <summary>
	/// A struct with public fields: default(HtmlTableProperty) has null strings and zero sizes,
	/// unlike the constructor's values, and each assignment copies it.
	/// </summary>
	public struct HtmlTableProperty
	{
		public string CaptionText, Title, Summary;
		public HorizontalAlignOption CaptionAlignment, TableAlignment;
		public VerticalAlignOption CaptionLocation;
		public byte BorderSize, TableColumns, TableRows, CellPadding, CellSpacing;
		public ushort TableWidth;
		public MeasurementOption TableWidthMeasurement;

		/// <summary>A 3×3 table with border 1, 100 percent wide.</summary>
		public HtmlTableProperty(bool reset)
		{
			CaptionText = Title = Summary = string.Empty;
			CaptionAlignment = TableAlignment = HorizontalAlignOption.Default;
			CaptionLocation = VerticalAlignOption.Default;
			BorderSize = 1;
			TableColumns = TableRows = 3;
			CellPadding = 1;
			CellSpacing = 2;
			TableWidth = 100;
			TableWidthMeasurement = MeasurementOption.Percent;
		}
	}

	public class PasteEventArgs : EventArgs
	{
		public string PasteHtml { get; set; }
	}

	public class PasteNeededEventArgs : PasteEventArgs
	{
		/// <summary>
		/// Starts as System unless a handler sets it.
		/// </summary>
		public PasteMode Mode { get; set; } = PasteMode.System;
	}

	public class LinkUrlNeededEventArgs : EventArgs
	{
		public LinkUrlNeededEventArgs(string url)
		{
			Url = url;
		}

		public string Url { get; set; }
	}

	public static class HtmlFontConversion
	{
		/// <summary>
		/// Index i holds the CSS pixel size of HtmlFontSize i + 1.
		/// </summary>
		private static readonly float[] pixels = { 10, 13, 16, 18, 24, 32, 48 };

		/// <summary>The HTML size whose CSS size is nearest to a size in px or pt.</summary>
		public static HtmlFontSize FontSizeToHtml(float size, GraphicsUnit unit)
		{
			// Zero or negative sizes have no HTML size.
			if (size <= 0)
				return HtmlFontSize.Default;
			// Every unit other than Pixel is taken as points, at 4/3 px per pt; for example, 12 pt
			// becomes 16 px, which is nearest index 2 and so gives Medium.
			float px = unit == GraphicsUnit.Pixel ? size : size * 4 / 3;
			int best = 0;
			for (int i = 1; i < pixels.Length; i++)
				if (Math.Abs(pixels[i] - px) < Math.Abs(pixels[best] - px))
					best = i;
			return (HtmlFontSize)(best + 1);
		}
	}
}
