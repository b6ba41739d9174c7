using System;
using System.Text.RegularExpressions;

namespace MailClient.HtmlOperations
{
	public static class HtmlUtils
	{
		static readonly Regex BlockTag = new Regex(@"<(/?)(p|div|table|thead|tbody|tfoot|tr|td|th|ul|ol|li|h[1-6]|blockquote|pre|br|hr|html|head|body)\b[^>]*>", RegexOptions.IgnoreCase);
		static readonly Regex Marks = new Regex("\\s*\u0001[\\s\u0001]*");

		/// <summary>One block element a line: a line break before each opening and after each closing block tag.</summary>
		public static string FormatHtml(string html)
		{
			html = BlockTag.Replace(html ?? string.Empty, m =>
			{
				var name = m.Groups[2].Value.ToLowerInvariant();
				bool open = m.Groups[1].Length == 0;
				return (open && name != "br" ? "\u0001" : "") + m.Value + (!open || name == "br" || name == "hr" || m.Value.EndsWith("/>") ? "\u0001" : "");
			});
			return Marks.Replace(html, Environment.NewLine).Trim();
		}
	}
}
