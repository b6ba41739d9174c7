/*
 * Reuses one cleared StringBuilder per thread across Acquire and Release calls.
 */
using System;
using System.Text;

namespace MailClient.Utils
{
	/// <summary>Keeps one StringBuilder per thread for reuse.</summary>
	public static class StringBuilderCache
	{
		[ThreadStatic]
		static StringBuilder cached;

		public static StringBuilder Acquire()
		{
			var sb = cached;
			// Emptying the slot makes a nested Acquire before Release create a new builder instead
			// of sharing this one.
			cached = null;
			return sb?.Clear() ?? new StringBuilder();
		}

		public static void Release(StringBuilder sb)
		{
			if (sb.Capacity <= 1 << 20)
				cached = sb;
		}

		public static string GetStringAndRelease(StringBuilder sb)
		{
			var s = sb.ToString();
			Release(sb);
			return s;
		}
	}
}
