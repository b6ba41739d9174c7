/*
 * Appends several strings in order in one call, returning the builder for chaining.
 */
using System.Text;

namespace MailClient.Utils
{
	public static class StringBuilderExtensions
	{
		public static StringBuilder Append(this StringBuilder sb, params string[] values)
		{
			foreach (var value in values)
				sb.Append(value);
			return sb;
		}
	}
}
