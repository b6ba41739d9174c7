using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;

namespace HtmlEditorControl
{
	/// <summary>The editor's browser client: hands the messages from the page to the editor.</summary>
	internal class HtmlEditorCefClient : CefWebClient
	{
		private readonly HtmlEditorBrowser editor;

		public HtmlEditorCefClient(HtmlEditorBrowser editor) : base(editor)
		{
			this.editor = editor;
		}

		protected override bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
		{
			return editor.HandleProcessMessage(frame, message);
		}
	}
}
