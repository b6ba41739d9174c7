/*
 * Holds two text boxes, image URL and alternative text, which start empty; the caller can prefill
 * them and read them back through the properties.
 */
using System.Windows.Forms;

namespace HtmlEditorControl
{
	/// <summary>Asks for an image's URL and alternative text; accepts with DialogResult.Yes.</summary>
	public class FormEnterImageAsLink : FormBase
	{
		private readonly TextBox textHrefLink, textAltText;

		public FormEnterImageAsLink() : base("Image from URL")
		{
			textHrefLink = AddText("textHrefLink", "Image URL:", null);
			textAltText = AddText("textAltText", "Alternative text:", null);
			AddOkCancel(DialogResult.Yes);
		}

		public string HrefLink { get => textHrefLink.Text; set => textHrefLink.Text = value; }

		public string AltText { get => textAltText.Text; set => textAltText.Text = value; }
	}
}
