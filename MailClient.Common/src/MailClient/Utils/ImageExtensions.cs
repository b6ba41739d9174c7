using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace MailClient.Utils
{
	public static class ImageExtensions
	{
		/// <summary>Appends a data: URI of the file at location, typed by the image's format.</summary>
		public static void GetBase64EncodedImageSource(StringBuilder sb, Image img, string location, long fileLength)
		{
			var mime = ImageCodecInfo.GetImageDecoders().FirstOrDefault(c => c.FormatID == img.RawFormat.Guid)?.MimeType
				?? "image/" + Path.GetExtension(location).TrimStart('.').ToLowerInvariant();
			sb.EnsureCapacity(sb.Length + (int)(fileLength * 4 / 3) + 64);
			sb.Append("data:").Append(mime).Append(";base64,").Append(Convert.ToBase64String(File.ReadAllBytes(location)));
		}

		public static void GetBase64EncodedSvgSource(StringBuilder sb, Stream svg)
		{
			using (var ms = new MemoryStream())
			{
				svg.CopyTo(ms);
				sb.Append("data:image/svg+xml;base64,").Append(Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length));
			}
		}

		/// <summary>Saves the image as a PNG in the temporary folder (a new name when fileName is null); null on failure.</summary>
		public static string SaveToTemporaryFile(Image image, string fileName)
		{
			try
			{
				var path = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(fileName ?? Guid.NewGuid().ToString("N"), ".png"));
				image.Save(path, ImageFormat.Png);
				return path;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
