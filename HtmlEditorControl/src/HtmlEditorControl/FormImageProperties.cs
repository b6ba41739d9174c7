/*
 * Edits a width and a height, each 0 to 10000, plus two flags. The int setters clamp what they are
 * given, so 12000 reads back as 10000 and -5 as 0.
 */
using System.Windows.Forms;

namespace HtmlEditorControl
{
	public class FormImageProperties : FormBase
	{
		private readonly NumericUpDown numWidth, numHeight;
		private readonly CheckBox checkPreserveProportions, checkEnlargeSmaller;

		public FormImageProperties() : base("Image Properties")
		{
			numWidth = AddNumber("numWidth", "Width:", 10000);
			numHeight = AddNumber("numHeight", "Height:", 10000);
			checkPreserveProportions = AddCheck("checkPreserveProportions", "Preserve proportions");
			// Starts checked unless the caller sets PreserveProportions.
			checkPreserveProportions.Checked = true;
			checkEnlargeSmaller = AddCheck("checkEnlargeSmaller", "Enlarge smaller images");
			AddOkCancel(DialogResult.OK);
		}

		public int ImageWidth { get => (int)numWidth.Value; set => SetNumber(numWidth, value); }

		public int ImageHeight { get => (int)numHeight.Value; set => SetNumber(numHeight, value); }

		public bool PreserveProportions { get => checkPreserveProportions.Checked; set => checkPreserveProportions.Checked = value; }

		public bool EnlargeSmaller { get => checkEnlargeSmaller.Checked; set => checkEnlargeSmaller.Checked = value; }
	}
}
