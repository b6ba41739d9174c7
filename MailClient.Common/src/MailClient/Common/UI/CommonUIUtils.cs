using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MailClient.Common.UI
{
	public static class CommonUIUtils
	{
		public static GraphicsUnit UIFontUnit => GraphicsUnit.Point;

		/// <summary>Culture name of the current input language (the current culture's where it cannot be read).</summary>
		public static string GetCurrentInputLanguage()
		{
			try
			{
				var name = InputLanguage.CurrentInputLanguage?.Culture?.Name;
				if (!string.IsNullOrEmpty(name))
					return name;
			}
			catch { }
			return CultureInfo.CurrentCulture.Name;
		}

		public static void Restore(Form form)
		{
			if (form.WindowState == FormWindowState.Minimized)
				form.WindowState = FormWindowState.Normal;
			form.Activate();
		}
	}
}
