/*
 * Each character from every first-to-last pair in the ranges becomes one 32-pixel button. The
 * buttons are placed in reading order, 16 per row, on a single panel sized to the rows used.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HtmlEditorControl
{
	/// <summary>A modeless grid of symbols; a click raises SymbolSelected.</summary>
	public class FormInsertSymbol : FormBase
	{
		// Pairs of first and last character of each range shown.
		private const string ranges = "¡¿ΑΡΣΩαω←↙∀∑√√∞∞≈≈≠≠≤≥–—‘’“”••……‰‰€€™™";
		private const int columns = 16, cell = 32;

		public FormInsertSymbol(FontFamily fontFamily) : base("Insert Symbol")
		{
			FontFamily = fontFamily;
			var panel = Add("panelSymbols", null, new Panel { Font = new Font(fontFamily, 12) });
			int count = 0;
			for (int r = 0; r < ranges.Length; r += 2)
				for (char c = ranges[r]; c <= ranges[r + 1]; c++, count++)
				{
					// UseMnemonic is off so every character is shown as itself and is never taken
					// as an access-key marker.
					var button = new Button { Name = "buttonSymbol" + ((int)c).ToString("X4"), Text = c.ToString(), UseMnemonic = false };
					// count runs across all ranges; for example, the 18th symbol (count 17) goes
					// to column 1, row 1, at 32, 32.
					button.SetBounds(count % columns * cell, count / columns * cell, cell, cell);
					button.Click += (s, e) => SymbolSelected?.Invoke(this, new SymbolSelectedEventArgs(((Control)s).Text));
					panel.Controls.Add(button);
				}
			// Rounds up: 17 symbols need (17 + 15) / 16 = 2 rows, which is 64 pixels.
			panel.Size = new Size(columns * cell, (count + columns - 1) / columns * cell);
			// The click handler closes the form, which a Cancel result alone does only for a modal
			// dialog; the Cancel result still binds Escape.
			AddButton("buttonClose", "Close", DialogResult.Cancel, (s, e) => Close());
		}

		public FontFamily FontFamily { get; }

		public event EventHandler<SymbolSelectedEventArgs> SymbolSelected;

		public class SymbolSelectedEventArgs : EventArgs
		{
			public SymbolSelectedEventArgs(string selectedSymbol)
			{
				SelectedSymbol = selectedSymbol;
			}

			public string SelectedSymbol { get; }
		}
	}
}
