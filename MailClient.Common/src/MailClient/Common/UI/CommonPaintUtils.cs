using System;
using System.Drawing;

namespace MailClient.Common.UI
{
	public static class CommonPaintUtils
	{
		/// <summary>Fits size inside bounds keeping its ratio; a size that fits already is returned as it is.</summary>
		public static Size GetScaledImageSize(Size size, Size bounds)
		{
			if (size.Width <= bounds.Width && size.Height <= bounds.Height)
				return size;
			double r = Math.Min((double)bounds.Width / size.Width, (double)bounds.Height / size.Height);
			return new Size(Math.Max(1, (int)Math.Round(size.Width * r)), Math.Max(1, (int)Math.Round(size.Height * r)));
		}

		/// <summary>The image's size as shown: width and height swapped for EXIF orientations 5-8.</summary>
		public static Size GetImageSizeWithExifRotation(Image image)
		{
			const int orientation = 0x0112;
			if (Array.IndexOf(image.PropertyIdList, orientation) >= 0)
			{
				var value = image.GetPropertyItem(orientation).Value;
				if (value != null && value.Length > 0 && value[0] >= 5 && value[0] <= 8)
					return new Size(image.Height, image.Width);
			}
			return image.Size;
		}
	}
}
