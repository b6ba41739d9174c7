/*
 * Shows a Windows Forms message box with the given text, caption, buttons and icon, returning the
 * button chosen.
 */
using System.Windows.Forms;

namespace MailClient.Common.UI
{
	public static class MessageBox
	{
		public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return System.Windows.Forms.MessageBox.Show(text, caption, buttons, icon);
		}
	}
}
