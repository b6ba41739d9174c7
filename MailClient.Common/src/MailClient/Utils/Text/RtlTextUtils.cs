using System.Collections.Generic;

namespace MailClient.Utils.Text
{
	public static class RtlTextUtils
	{
		/// <summary>The runs of right-to-left characters in text.</summary>
		public static IEnumerable<TextRange> GetRtlRanges(string text)
		{
			int start = -1;
			for (int i = 0; i <= text.Length; i++)
			{
				int c = i == text.Length ? 0 : char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text, i) : text[i];
				if (IsRtl(c))
				{
					if (start < 0)
						start = i;
					if (c > 0xFFFF)
						i++;
				}
				else if (start >= 0)
				{
					yield return new TextRange(start, i - start);
					start = -1;
				}
			}
		}

		// Hebrew, Arabic, Syriac, Thaana, NKo, Samaritan, Mandaic (0590-08FF), their presentation forms, and the RTL blocks of plane 1
		static bool IsRtl(int c)
		{
			return c >= 0x590 && c <= 0x8FF || c >= 0xFB1D && c <= 0xFDFF || c >= 0xFE70 && c <= 0xFEFE
				|| c >= 0x10800 && c <= 0x10FFF || c >= 0x1E800 && c <= 0x1EFFF;
		}
	}
}
