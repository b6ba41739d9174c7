/*
 * Builds JavaScript source text: string contents escaped for a quoted literal, and ints and
 * booleans written as JS literals regardless of culture.
 */
using System.Globalization;

namespace MailClient.Utils.Text
{
	public static class JsUtils
	{
		/// <summary>Escapes s for a JS string literal in single or double quotes; also &lt;, &gt; and &amp; so it can be embedded in XML/HTML.</summary>
		public static string JavaScriptStringEncode(string s)
		{
			return Encode(s, true);
		}

		public static string JavaScriptStringEncodeNoXmlEmbed(string s, bool addDoubleQuotes)
		{
			// With addDoubleQuotes the result is a complete literal; without it, the caller
			// supplies the quotes.
			return addDoubleQuotes ? "\"" + Encode(s, false) + "\"" : Encode(s, false);
		}

		public static string ToJS(this int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		public static string ToJS(this bool value)
		{
			return value ? "true" : "false";
		}

		static string Encode(string s, bool xml)
		{
			if (string.IsNullOrEmpty(s))
				return string.Empty;
			var sb = StringBuilderCache.Acquire();
			foreach (char c in s)
			{
				switch (c)
				{
					case '\\': sb.Append(@"\\"); break;
					case '\'': sb.Append(@"\'"); break;
					case '"': sb.Append("\\\""); break;
					case '\n': sb.Append(@"\n"); break;
					case '\r': sb.Append(@"\r"); break;
					case '\t': sb.Append(@"\t"); break;
					default:
						if (c < ' ' || c == '\u2028' || c == '\u2029' || xml && (c == '<' || c == '>' || c == '&'))
							sb.Append(@"\u").Append(((int)c).ToString("x4"));
						else
							sb.Append(c);
						break;
				}
			}
			return StringBuilderCache.GetStringAndRelease(sb);
		}
	}
}
