/*
 * Matches a key combination, including modifiers, exactly against clipboard and undo shortcuts, so
 * any extra modifier makes the test fail.
 */
using System.Windows.Forms;

namespace MailClient.Utils
{
	public static class KeysExtensions
	{
		public static bool IsCopy(this Keys keys)
		{
			// Ctrl+Insert, like Shift+Insert and Shift+Delete below, is an alternative clipboard
			// key.
			return keys == (Keys.Control | Keys.C) || keys == (Keys.Control | Keys.Insert);
		}

		public static bool IsPaste(this Keys keys)
		{
			return keys == (Keys.Control | Keys.V) || keys == (Keys.Shift | Keys.Insert);
		}

		public static bool IsCut(this Keys keys)
		{
			return keys == (Keys.Control | Keys.X) || keys == (Keys.Shift | Keys.Delete);
		}

		public static bool IsUndo(this Keys keys)
		{
			return keys == (Keys.Control | Keys.Z);
		}

		public static bool IsRedo(this Keys keys)
		{
			return keys == (Keys.Control | Keys.Y) || keys == (Keys.Control | Keys.Shift | Keys.Z);
		}

		/// <summary>Ctrl held without Alt (so not AltGr).</summary>
		public static bool HasDisjointModifier(this Keys keys)
		{
			// Shift does not matter: Ctrl+Shift+V gives true, Ctrl+Alt+V gives false.
			return (keys & Keys.Control) != 0 && (keys & Keys.Alt) == 0;
		}
	}
}
