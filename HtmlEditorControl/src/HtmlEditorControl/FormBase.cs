/*
 * Builds the editor's fixed-border, auto-sized dialogs as a two-column grid. Each Add call appends
 * a row with an optional label in column 0 and the field in column 1, and the first AddButton call
 * appends one full-width row of buttons. Fields must be added before any button, because rows
 * added later land below the button row. The helpers return the control they create, so subclasses
 * keep it in a field and read or set it through properties.
 */
using System;
using System.Windows.Forms;

namespace HtmlEditorControl
{
	/// <summary>Base of the editor's dialogs: rows of label and field above a row of buttons.</summary>
	public class FormBase : Form
	{
		/// <summary>
		/// This is the only control put on the form, so the form grows and shrinks to fit the grid.
		/// </summary>
		private readonly TableLayoutPanel grid = new TableLayoutPanel { Name = "grid", ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(6) };
		private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Name = "buttons", FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right };

		public FormBase(string caption)
		{
			Text = caption;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = MinimizeBox = ShowInTaskbar = false;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			Controls.Add(grid);
		}

		/// <summary>Adds a row: the label (if any) and the field.</summary>
		protected T Add<T>(string name, string label, T field) where T : Control
		{
			// RowCount is read and then bumped, so the first row is 0 and each call takes the next
			// free row.
			int row = grid.RowCount++;
			field.Name = name;
			if (label != null)
				grid.Controls.Add(new Label { Name = name + "Label", Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
			grid.Controls.Add(field, 1, row);
			return field;
		}

		protected TextBox AddText(string name, string label, string text)
		{
			// A null text becomes an empty box.
			return Add(name, label, new TextBox { Text = text ?? string.Empty, Width = 260 });
		}

		protected CheckBox AddCheck(string name, string text)
		{
			return Add(name, null, new CheckBox { Text = text, AutoSize = true });
		}

		protected NumericUpDown AddNumber(string name, string label, int maximum)
		{
			return Add(name, label, new NumericUpDown { Maximum = maximum, Width = 80 });
		}

		protected ComboBox AddCombo(string name, string label, Array items)
		{
			var combo = Add(name, label, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 });
			foreach (var item in items)
				combo.Items.Add(item);
			// Preselects the first item, so SelectedItem is set whenever the list has items.
			if (items.Length > 0)
				combo.SelectedIndex = 0;
			return combo;
		}

		/// <summary>Sets a number, kept within the field's range.</summary>
		protected static void SetNumber(NumericUpDown number, decimal value)
		{
			// Value throws outside Minimum..Maximum, so the value is clamped first; for example,
			// 12 on a field of 1..7 gives 7.
			number.Value = Math.Min(number.Maximum, Math.Max(number.Minimum, value));
		}

		/// <summary>Adds a button, right to left; OK or Yes accepts, Cancel cancels.</summary>
		protected Button AddButton(string name, string text, DialogResult result, EventHandler click = null)
		{
			// The button row is created on first use, and later buttons join the same row.
			if (buttons.Parent == null)
			{
				grid.Controls.Add(buttons, 0, grid.RowCount++);
				grid.SetColumnSpan(buttons, 2);
			}
			var button = new Button { Name = name, Text = text, DialogResult = result, AutoSize = true };
			if (click != null)
				button.Click += click;
			buttons.Controls.Add(button);
			// Cancel binds Escape, and any other result except None binds Enter, so the last such
			// button wins; None buttons change neither.
			if (result == DialogResult.Cancel)
				CancelButton = button;
			else if (result != DialogResult.None)
				AcceptButton = button;
			return button;
		}

		protected void AddOkCancel(DialogResult accept)
		{
			// Cancel is added first so that, with the row flowing right to left, Cancel sits
			// rightmost and OK sits to its left.
			AddButton("buttonCancel", "Cancel", DialogResult.Cancel);
			AddButton("buttonOK", "OK", accept);
		}
	}
}
