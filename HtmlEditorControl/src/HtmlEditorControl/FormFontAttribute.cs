/*
 * Edits a font's name, HTML size and six style flags. The object set into HtmlFont is kept, so its
 * real size, unit, alignment and direction, which the dialog doesn't show, are carried into the
 * value read back.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HtmlEditorControl
{
	public class FormFontAttribute : FormBase
	{
		private readonly ComboBox comboFontName;
		private readonly NumericUpDown numFontSize;
		private readonly CheckBox[] styles;
		private HtmlFontProperty font;

		public FormFontAttribute() : base("Font")
		{
			comboFontName = AddCombo("comboFontName", "Font:", FontFamily.Families.Select(f => f.Name).ToArray());
			// Switched to DropDown after the list is filled, so a name that isn't installed can
			// still be typed.
			comboFontName.DropDownStyle = ComboBoxStyle.DropDown;
			numFontSize = AddNumber("numFontSize", "Size (1-7):", 7);
			// Raising Minimum to 1 also lifts the starting value of 0 to 1.
			numFontSize.Minimum = 1;
			styles = new[] { "Bold", "Italic", "Underline", "Strikeout", "Subscript", "Superscript" }.Select(s => AddCheck("check" + s, s)).ToArray();
			AddOkCancel(DialogResult.OK);
		}

		/// <summary>The font's name, size and styles as edited; the rest as set.</summary>
		public HtmlFontProperty HtmlFont
		{
			get => new HtmlFontProperty(comboFontName.Text, (HtmlFontSize)numFontSize.Value, styles[0].Checked, styles[1].Checked, styles[2].Checked,
				styles[3].Checked, styles[4].Checked, styles[5].Checked, font?.RealSize ?? 0, font?.RealSizeUnit ?? GraphicsUnit.Point,
				font?.TextAlignment ?? 0, font?.TextDirection ?? 0);
			set
			{
				font = value;
				comboFontName.Text = value.Name;
				// Clamped because Minimum is 1: a Default (0) size shows as 1, so reading it back
				// gives XSmall rather than Default.
				SetNumber(numFontSize, (int)value.Size);
				var flags = new[] { value.Bold, value.Italic, value.Underline, value.Strikeout, value.Subscript, value.Superscript };
				for (int i = 0; i < flags.Length; i++)
					styles[i].Checked = flags[i];
			}
		}
	}
}
