/*
 * Prefills the link text and URL from the constructor and hands back whatever the user left in the
 * two boxes.
 */
using System.Windows.Forms;

namespace HtmlEditorControl
{
	/// <summary>Asks for a link's text and URL; accepts with DialogResult.Yes.</summary>
	public class FormEnterHref : FormBase
	{
		private readonly TextBox textHrefText, textHrefLink;

		public FormEnterHref(string text, string link) : base("Hyperlink")
		{
			textHrefText = AddText("textHrefText", "Text:", text);
			textHrefLink = AddText("textHrefLink", "URL:", link);
			AddOkCancel(DialogResult.Yes);
		}

		public string HrefText => textHrefText.Text;

		public string HrefLink => textHrefLink.Text;
	}
}
