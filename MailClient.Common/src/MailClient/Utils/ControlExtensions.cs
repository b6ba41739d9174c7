/*
 * Reports whether the process runs on macOS; the control argument is not consulted.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MailClient.Utils
{
	public static class ControlExtensions
	{
		public static bool IsRunningOnMac(this Control control)
		{
			return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
		}
	}
}
