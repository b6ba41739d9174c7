using System;
using System.Drawing;
using System.Windows.Forms;

namespace MailClient.Common.UI
{
	public static class ScaleUtils
	{
		public static int Scale(Control control, int value)
		{
			return (int)Math.Round(value * GetScaleFactor(control).Width);
		}

		/// <summary>The control's DPI / 96 (read from a Graphics: Mono has no DeviceDpi).</summary>
		public static SizeF GetScaleFactor(Control control)
		{
			using (var g = control.CreateGraphics())
				return new SizeF(g.DpiX / 96f, g.DpiY / 96f);
		}
	}
}
