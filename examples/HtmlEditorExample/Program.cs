using System;
using System.IO;
using System.Windows.Forms;
using HtmlEditorControl;
using MailClient.Common.UI.Controls.CefWebBrowserEx;
using Xilium.CefGlue;

namespace HtmlEditorExample
{
	/// <summary>
	/// The host program's part: starts the browser runtime, shows the editor on the given HTML file and prints the
	/// edited HTML when the window closes.
	/// </summary>
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			CefRuntime.Initialize(new CefMainArgs(args), new CefSettings(), new CefWebBrowserExApp(), IntPtr.Zero);
			try
			{
				var form = new Form { Text = "HTML editor", Width = 900, Height = 700 };
				var editor = new HtmlEditorBrowser { Dock = DockStyle.Fill };
				if (args.Length > 0)
					editor.StartUrl = new Uri(Path.GetFullPath(args[0])).AbsoluteUri;
				form.Controls.Add(editor);

				string html = null;
				form.FormClosing += (sender, e) =>
				{
					if (html != null)
						return;
					// The page answers asynchronously: close again once the HTML has arrived.
					e.Cancel = true;
					editor.GetCleanedInnerHtml(result =>
					{
						html = result ?? string.Empty;
						form.BeginInvoke(new MethodInvoker(form.Close));
					}, HtmlCleanType.All);
				};

				Application.Run(form);
				Console.WriteLine(html);
			}
			finally
			{
				CefRuntime.Shutdown();
			}
		}
	}
}
