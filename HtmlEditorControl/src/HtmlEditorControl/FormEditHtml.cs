/*
 * Shows HTML in a large multiline, non-wrapping text box that can be made read-only; the caption
 * starts empty and is set later through SetCaption.
 */
using System.Drawing;
using System.Windows.Forms;

namespace HtmlEditorControl
{
	public class FormEditHtml : FormBase
	{
		private readonly TextBox textHtml;

		public FormEditHtml() : base(string.Empty)
		{
			textHtml = AddText("textHtml", null, null);
			// Enter and Tab go into the text instead of pressing OK or moving focus.
			textHtml.Multiline = textHtml.AcceptsReturn = textHtml.AcceptsTab = true;
			textHtml.WordWrap = false;
			textHtml.ScrollBars = ScrollBars.Both;
			textHtml.Size = new Size(640, 400);
			AddOkCancel(DialogResult.OK);
		}

		public string HTML { get => textHtml.Text; set => textHtml.Text = value; }

		public bool ReadOnly { get => textHtml.ReadOnly; set => textHtml.ReadOnly = value; }

		public void SetCaption(string caption)
		{
			Text = caption;
		}
	}
}
