/*
 * Maps each field of an HtmlTableProperty to one control and back. Four combos hold the alignment,
 * location and width-unit enum values, six numeric fields hold the byte and ushort members, and
 * three text boxes hold the strings.
 */
using System;
using System.Windows.Forms;

namespace HtmlEditorControl
{
	public class FormTableProperties : FormBase
	{
		private readonly TextBox textCaption, textTitle, textSummary;
		private readonly ComboBox comboCaptionAlignment, comboCaptionLocation, comboTableAlignment, comboWidthMeasurement;
		private readonly NumericUpDown numBorderSize, numRows, numColumns, numCellPadding, numCellSpacing, numWidth;

		public FormTableProperties() : base("Table Properties")
		{
			textCaption = AddText("textCaption", "Caption:", null);
			// The items are the boxed enum values, and AddCombo selects the first one, so the
			// getter's casts succeed even before a value is set.
			comboCaptionAlignment = AddCombo("comboCaptionAlignment", "Caption alignment:", Enum.GetValues(typeof(HorizontalAlignOption)));
			comboCaptionLocation = AddCombo("comboCaptionLocation", "Caption location:", Enum.GetValues(typeof(VerticalAlignOption)));
			comboTableAlignment = AddCombo("comboTableAlignment", "Table alignment:", Enum.GetValues(typeof(HorizontalAlignOption)));
			// Each Maximum is the full range of the matching field's type, so the setter's direct
			// Value assignments stay in range and the getter's casts never overflow.
			numRows = AddNumber("numRows", "Rows:", byte.MaxValue);
			numColumns = AddNumber("numColumns", "Columns:", byte.MaxValue);
			numBorderSize = AddNumber("numBorderSize", "Border size:", byte.MaxValue);
			numCellPadding = AddNumber("numCellPadding", "Cell padding:", byte.MaxValue);
			numCellSpacing = AddNumber("numCellSpacing", "Cell spacing:", byte.MaxValue);
			numWidth = AddNumber("numWidth", "Width:", ushort.MaxValue);
			comboWidthMeasurement = AddCombo("comboWidthMeasurement", "Width unit:", Enum.GetValues(typeof(MeasurementOption)));
			textTitle = AddText("textTitle", "Title:", null);
			textSummary = AddText("textSummary", "Summary:", null);
			AddOkCancel(DialogResult.OK);
		}

		public HtmlTableProperty TableProperties
		{
			// Builds a fresh struct on each read; the caller gets a copy, so changing it doesn't
			// touch the dialog.
			get => new HtmlTableProperty(true)
			{
				CaptionText = textCaption.Text,
				CaptionAlignment = (HorizontalAlignOption)comboCaptionAlignment.SelectedItem,
				CaptionLocation = (VerticalAlignOption)comboCaptionLocation.SelectedItem,
				TableAlignment = (HorizontalAlignOption)comboTableAlignment.SelectedItem,
				TableRows = (byte)numRows.Value,
				TableColumns = (byte)numColumns.Value,
				BorderSize = (byte)numBorderSize.Value,
				CellPadding = (byte)numCellPadding.Value,
				CellSpacing = (byte)numCellSpacing.Value,
				TableWidth = (ushort)numWidth.Value,
				TableWidthMeasurement = (MeasurementOption)comboWidthMeasurement.SelectedItem,
				Title = textTitle.Text,
				Summary = textSummary.Text
			};
			set
			{
				textCaption.Text = value.CaptionText;
				// The item is found by equality with the boxed enum values in the list.
				comboCaptionAlignment.SelectedItem = value.CaptionAlignment;
				comboCaptionLocation.SelectedItem = value.CaptionLocation;
				comboTableAlignment.SelectedItem = value.TableAlignment;
				// SetNumber isn't needed here, because a byte always lies within 0..255.
				numRows.Value = value.TableRows;
				numColumns.Value = value.TableColumns;
				numBorderSize.Value = value.BorderSize;
				numCellPadding.Value = value.CellPadding;
				numCellSpacing.Value = value.CellSpacing;
				numWidth.Value = value.TableWidth;
				comboWidthMeasurement.SelectedItem = value.TableWidthMeasurement;
				textTitle.Text = value.Title;
				textSummary.Text = value.Summary;
			}
		}
	}
}
