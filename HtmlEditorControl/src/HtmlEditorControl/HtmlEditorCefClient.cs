using MailClient.Common.UI.Controls.CefWebBrowserEx;

namespace HtmlEditorControl
{
	/// <summary>The editor's browser client: hands the messages from the page to the editor.</summary>
	internal class HtmlEditorCefClient : CefWebBrowserEx.WebClient
	{
		public HtmlEditorCefClient(HtmlEditorBrowser editor) : base(editor)
		{
		}
	}
}
