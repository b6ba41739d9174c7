using MailClient.Utils;

namespace MailClient.HtmlConversion
{
	public static class HtmlConversion
	{
		/// <summary>A URL (http(s)://, ftp://, www.) not ending with punctuation; valid as a .NET regex and, with "/" escaped, in a JS regex literal.</summary>
		public const string LinkOnlyRegularExpression = @"\b(?:(?:https?|ftp)://|www\.)[^\s<>""]*[^\s<>"".,;:!?'()\[\]{}]";

		/// <summary>Escapes &amp;, &lt;, &gt;, " and turns line breaks into &lt;br&gt;.</summary>
		public static string HtmlEscape(string s)
		{
			return Escape(s, false);
		}

		public static string HtmlAttributeValueEscape(string s)
		{
			return Escape(s, true);
		}

		static string Escape(string s, bool attribute)
		{
			var sb = StringBuilderCache.Acquire();
			for (int i = 0; i < (s?.Length ?? 0); i++)
			{
				char c = s[i];
				switch (c)
				{
					case '&': sb.Append("&amp;"); break;
					case '<': sb.Append("&lt;"); break;
					case '>': sb.Append("&gt;"); break;
					case '"': sb.Append("&quot;"); break;
					case '\'' when attribute: sb.Append("&#39;"); break;
					case '\r' when !attribute:
					case '\n' when !attribute:
						if (c == '\r' && i + 1 < s.Length && s[i + 1] == '\n')
							i++;
						sb.Append("<br>");
						break;
					default: sb.Append(c); break;
				}
			}
			return StringBuilderCache.GetStringAndRelease(sb);
		}
	}
}
