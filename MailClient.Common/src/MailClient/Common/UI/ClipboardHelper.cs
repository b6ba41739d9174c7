/*
 * Writes and reads the clipboard HTML format: a text header of byte offsets, then the document
 * with the fragment between StartFragment and EndFragment comments. Writing also adds a plain-text
 * copy.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MailClient.Common.UI
{
	public static class ClipboardHelper
	{
		/// <summary>
		/// D10 pads every offset to ten digits, so the header's length doesn't depend on the
		/// values, and formatting it with zeros gives its real length of 105.
		/// </summary>
		const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
		const string Start = "<!--StartFragment-->", End = "<!--EndFragment-->";
		const string Before = "<html><body>\r\n" + Start, After = End + "\r\n</body></html>";

		/// <summary>Puts html (in the clipboard HTML format) and text on the system clipboard.</summary>
		public static void CopyToClipboard(string html, string text)
		{
			int startHtml = string.Format(Header, 0, 0, 0, 0).Length;
			int startFragment = startHtml + Before.Length;
			// Offsets count UTF-8 bytes. The wrappers are ASCII, so their Length equals their byte
			// count, while the fragment is counted in bytes; one "é" gives StartFragment 139 and
			// EndFragment 141.
			int endFragment = startFragment + Encoding.UTF8.GetByteCount(html);
			int endHtml = endFragment + After.Length;
			var data = new DataObject();
			data.SetData(DataFormats.Html, string.Format(Header, startHtml, endHtml, startFragment, endFragment) + Before + html + After);
			data.SetData(DataFormats.Text, text ?? string.Empty);
			// true keeps the data on the clipboard after the application exits.
			Clipboard.SetDataObject(data, true);
		}

		/// <summary>The fragment of the data's HTML (by its offsets, else its markers, else all of it); null without HTML.</summary>
		public static string GetHtmlFromDataObject(IDataObject data)
		{
			var value = data.GetData(DataFormats.Html);
			var html = value as string ?? (value is Stream stream ? new StreamReader(stream, Encoding.UTF8).ReadToEnd().TrimEnd((char)0) : null);
			if (html == null)
				return null;
			var bytes = Encoding.UTF8.GetBytes(html);
			int start = Offset(html, "StartFragment"), end = Offset(html, "EndFragment");
			// The offsets index UTF-8 bytes, so the slice is cut from the bytes and then decoded.
			if (start >= 0 && end >= start && end <= bytes.Length)
				return Encoding.UTF8.GetString(bytes, start, end - start);
			start = html.IndexOf(Start);
			end = html.LastIndexOf(End);
			if (start >= 0 && end >= start + Start.Length)
				return html.Substring(start + Start.Length, end - start - Start.Length);
			return html;
		}

		static int Offset(string html, string key)
		{
			// Anchored at the start and stopped at the first '<', so only the header is searched;
			// a missing key or an unparsable number gives -1.
			var m = Regex.Match(html, @"\A[^<]*?" + key + @":\s*(\d+)");
			return m.Success && int.TryParse(m.Groups[1].Value, out int n) ? n : -1;
		}
	}
}
