/*
 * Tests of the editor's formatting commands, run against the one editor that the "editor"
 * collection fixture shares. Each test first replaces the body and selection through f.Set,
 * because the editor is shared. It then runs commands on the UI thread through f.Ui and polls the
 * cleaned HTML with HtmlBecomes until it matches. Attributes are read back through the editor's
 * callback getters, which Get turns into blocking calls with a 10 second limit. Shortcut keys go
 * through Key, which also asserts that the editor handled them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using HtmlEditorControl;
using Xunit;

namespace MailClient.Tests
{
	[Collection("editor")]
	public class EditorFormattingTests
	{
		private readonly EditorFixture f;

		public EditorFormattingTests(EditorFixture fixture)
		{
			f = fixture;
		}

		/// <summary>
		/// Get runs GetFontAttributes on the UI thread and blocks until the callback d.Invoke
		/// delivers the value.
		/// </summary>
		private HtmlFontProperty Font() => f.Get<HtmlFontProperty>(d => f.Editor.GetFontAttributes(d.Invoke));

		/// <summary>
		/// GetFontColor reports text and background colours as two arguments, so they are packed
		/// into one tuple that Get's single-value callback can carry.
		/// </summary>
		private (Color, Color) Colors() => f.Get<(Color, Color)>(d => f.Editor.GetFontColor((t, b) => d((t, b))));

		/// <summary>
		/// Asserting that ProcessCmdKey returned true makes an unhandled shortcut fail here, not
		/// later at the HTML check.
		/// </summary>
		private void Key(Keys k) => Assert.True(f.Ui(() => f.Editor.Key(k)));

		[Fact]
		public void StylesAndShortcuts()
		{
			var e = f.Editor;
			f.Set("<p>one two</p>", "two");
			// All five commands run in one UI call on the selected "two", and the expected tags
			// nest in the order of the calls.
			f.Ui(() => { e.FormatBold(); e.FormatItalic(); e.FormatUnderline(); e.FormatStrikeout(); e.FormatSubscript(); });
			f.HtmlBecomes("<p>one <b><i><u><strike><sub>two</sub></strike></u></i></b></p>");
			var a = Font();
			Assert.True(a.Bold && a.Italic && a.Underline && a.Strikeout && a.Subscript && !a.Superscript);
			// Superscript replaces the subscript: the expected HTML has sup where sub was, and the
			// font read-back confirms it.
			f.Ui(e.FormatSuperscript);
			f.HtmlBecomes("<p>one <b><i><u><strike><sup>two</sup></strike></u></i></b></p>");
			Assert.True(Font().Superscript);
			// Control+Space clears every inline style applied above, which leaves the plain
			// paragraph.
			Key(Keys.Control | Keys.Space);
			f.HtmlBecomes("<p>one two</p>");
			Key(Keys.Control | Keys.B);
			Key(Keys.Control | Keys.I);
			Key(Keys.Control | Keys.U);
			f.HtmlBecomes("<p>one <b><i><u>two</u></i></b></p>");
			f.Ui(e.FormatRemove);
			f.HtmlBecomes("<p>one two</p>");
		}

		[Fact]
		public void FontNameAndSizes()
		{
			f.Set("<p>one two</p>", "two");
			f.Ui(() => { f.Editor.SetFont("Arial"); f.Editor.SetFontSize(HtmlFontSize.Large); });
			// Large is written as size 4 and read back as 18 pixels.
			f.HtmlBecomes("<p>one <font face=\"Arial\" size=\"4\">two</font></p>");
			var a = Font();
			Assert.Equal(("Arial", HtmlFontSize.Large, 18f, GraphicsUnit.Pixel), (a.Name, a.Size, a.RealSize, a.RealSizeUnit));
			// A size in points is written as an inline style instead of a size attribute, and it
			// reads back in pixels: 15pt × 96/72 = 20px.
			f.Ui(() => f.Editor.SetFontSize(15, GraphicsUnit.Point));
			f.HtmlBecomes("<p>one <font face=\"Arial\" style=\"font-size: 15pt;\">two</font></p>");
			Assert.Equal(20f, Font().RealSize);
			// From a font-family list, only the first family is reported, and without its quotes.
			f.Set("<p><span style=\"font-family: 'Arial Black', serif\">one</span></p>", "one");
			Assert.Equal("Arial Black", Font().Name);
		}

		[Fact]
		public void ChangeFontSizeClamped()
		{
			f.Set("<p><font size=\"6\">one</font> <font size=\"2\">two</font></p>", "one");
			// ChangeFontSize is clamped to HTML's 1 to 7 range: 6 + 3 stops at 7, and later 2 − 3
			// stops at 1.
			f.Ui(() => f.Editor.ChangeFontSize(3));
			f.HtmlBecomes("<p><font size=\"7\">one</font> <font size=\"2\">two</font></p>");
			f.Select("two");
			f.Ui(() => f.Editor.ChangeFontSize(-3));
			f.HtmlBecomes("<p><font size=\"7\">one</font> <font size=\"1\">two</font></p>");
		}

		[Fact]
		public void ColoursSetAndRead()
		{
			f.Set("<p>one two</p>", "two");
			f.Ui(() => { f.Editor.SetFontColor(Color.Red); f.Editor.SetHighlightColor(Color.Yellow); });
			// The text colour goes into a hex color attribute, and the highlight goes into a
			// background-color style on the same font element.
			f.HtmlBecomes("<p>one <font color=\"#ff0000\" style=\"background-color: yellow;\">two</font></p>");
			Assert.Equal((Color.FromArgb(255, 0, 0), Color.Yellow), Colors());
			// Color.Empty clears the highlight and leaves an empty style attribute; the background
			// then reads back as Color.Empty.
			f.Ui(() => f.Editor.SetHighlightColor(Color.Empty));
			f.HtmlBecomes("<p>one <font color=\"#ff0000\" style=\"\">two</font></p>");
			Assert.Equal(Color.Empty, Colors().Item2);
			f.Set("<p style=\"background-color: yellow;\">one two</p>", "two");
			// The paragraph already has a yellow background, so setting yellow again adds nothing
			// to the new font element; only the colour is written.
			f.Ui(() => { f.Editor.SetHighlightColor(Color.Yellow); f.Editor.SetFontColor(Color.Red); });
			f.HtmlBecomes("<p style=\"background-color: yellow;\">one <font color=\"#ff0000\">two</font></p>");
			// Colours are read from rgb() styles on a span and from bgcolor attributes on table
			// cells, both hex and named.
			f.Set("<p><span style=\"color: rgb(1, 2, 3); background-color: rgb(4, 5, 6)\">one</span></p><table><tr><td bgcolor=\"#0a0b0c\">two</td><td bgcolor=\"navy\">six</td></tr></table>", "one");
			Assert.Equal((Color.FromArgb(1, 2, 3), Color.FromArgb(4, 5, 6)), Colors());
			f.Select("two");
			Assert.Equal(Color.FromArgb(10, 11, 12), Colors().Item2);
			f.Select("six");
			Assert.Equal(Color.Navy, Colors().Item2);
		}

		[Fact]
		public void Alignment()
		{
			// The index is shared by jobs, the CSS words below and the HtmlTextAlignment cast: 0
			// left, 1 center, 2 right, 3 justify.
			var jobs = new Action[] { f.Editor.JustifyLeft, f.Editor.JustifyCenter, f.Editor.JustifyRight, f.Editor.JustifyBoth };
			f.Set("<p>one two</p>", "two");
			// Left comes last, so each step changes the alignment, and the last step shows that
			// left is written out explicitly.
			foreach (var i in new[] { 1, 2, 3, 0 })
			{
				f.Ui(jobs[i]);
				f.HtmlBecomes("<p style=\"text-align: " + "left center right justify".Split()[i] + ";\">one two</p>");
				Assert.Equal((HtmlTextAlignment)i, Font().TextAlignment);
			}
		}

		[Fact]
		public void ListsAndIndent()
		{
			// This returns the list type at the selection, or null outside a list.
			string List() => f.Get<string>(d => f.Editor.GetListAttributes(d.Invoke));
			f.Set("<div>one two</div>", "two");
			f.Ui(() => f.Editor.InsertOrderedList("a"));
			f.HtmlBecomes("<ol type=\"a\"><li>one two</li></ol>");
			Assert.Equal("a", List());
			f.Ui(() => f.Editor.InsertUnorderedList("square"));
			f.HtmlBecomes("<ul type=\"square\"><li>one two</li></ul>");
			Assert.Equal("square", List());
			// Running the same list command again removes the list, and the text is left bare,
			// without its div.
			f.Ui(() => f.Editor.InsertUnorderedList("square"));
			f.HtmlBecomes("one two");
			Assert.Null(List());
			f.Set("<ol><li>one</li><li>two</li><li>third item</li></ol>");
			// The selection runs from the start of the first item to offset 5 in the third; per
			// the expected HTML the result is split into two lists.
			f.Eval("var l = document.querySelectorAll('li'); getSelection().setBaseAndExtent(l[0].firstChild, 0, l[2].firstChild, 5);");
			f.Ui(() => f.Editor.InsertUnorderedList("square"));
			f.HtmlBecomes("<ul type=\"square\"><li>one</li><li>two</li></ul><ul type=\"square\"><li>third item</li></ul>");
			f.Set("<p>one</p>", "one");
			f.Ui(f.Editor.Indent);
			// Indent wraps the block in a blockquote with a 40px left margin and no border or
			// padding.
			f.HtmlBecomes("<blockquote style=\"margin: 0 0 0 40px; border: none; padding: 0px;\"><p>one</p></blockquote>");
			f.Ui(f.Editor.Outdent);
			f.HtmlBecomes("<p>one</p>");
		}

		[Fact]
		public void TabAndShiftTab()
		{
			f.Set("<ul><li>one</li><li>two</li></ul>", "two");
			// Tab inside a list item nests it in a new ul under the previous item, and Shift+Tab
			// undoes that.
			Key(Keys.Tab);
			f.HtmlBecomes("<ul><li>one</li><ul><li>two</li></ul></ul>");
			Key(Keys.Shift | Keys.Tab);
			f.HtmlBecomes("<ul><li>one</li><li>two</li></ul>");
			// With the caret after "one" outside a list, Tab inserts a run of spaces and
			// non-breaking spaces, and Shift+Tab removes it.
			f.Set("<p>one</p>", "one", true);
			Key(Keys.Tab);
			f.HtmlBecomes("<p>one&nbsp; &nbsp;&nbsp;</p>");
			Key(Keys.Shift | Keys.Tab);
			f.HtmlBecomes("<p>one</p>");
		}

		[Fact]
		public void Direction()
		{
			f.Set("one two");
			// The caret is moved to the start first, so the direction applies to its block; the
			// bare body text is wrapped in a div carrying dir.
			f.Ui(() => { f.Editor.SetCaretOnStart(); f.Editor.FormatRtL(); });
			f.HtmlBecomes("<div dir=\"rtl\">one two</div>");
			Assert.Equal(HtmlTextDirection.RightToLeft, Font().TextDirection);
			f.Ui(f.Editor.FormatLtR);
			f.HtmlBecomes("<div dir=\"ltr\">one two</div>");
			Assert.Equal(HtmlTextDirection.LeftToRight, Font().TextDirection);
		}

		[Fact]
		public void PaintFormatOnMouseUp()
		{
			int n = 0;
			// This counts PaintFormatCancelled; the handler stays attached to the shared editor
			// after the test.
			f.Editor.PaintFormatCancelled += (s, e) => n++;
			f.Set("<p><font color=\"#ff0000\" style=\"background-color: yellow;\"><b>one</b></font> two</p>", "one");
			f.Ui(f.Editor.PaintFormat);
			// Each empty Eval is a full round trip that waits for the page to answer before the
			// selection moves.
			f.Eval("");
			f.Eval("");
			f.Select("two");
			// The condition calls the page's mouseUp each time it is checked, so it may run more
			// than once; the later assertion checks that the cancel event came only once.
			EditorFixture.Until(() => f.Eval("mouseUp(document.body)") != null && n > 0);
			f.HtmlBecomes("<p><font color=\"#ff0000\" style=\"background-color: yellow;\"><b>one</b></font> <b><span style=\"font-size: 16px; background-color: yellow;\"><font color=\"#ff0000\">two</font></span></b></p>");
			Assert.Equal(1, n);
		}

		[Fact]
		public void FontDialog()
		{
			f.Set("<p>one <i>two</i></p>", "two");
			// After the call returns, Dialog polls the open forms until the font dialog is
			// visible.
			f.Ui(f.Editor.ShowFontDialog);
			var d = f.Dialog<FormFontAttribute>();
			Assert.True(f.Ui(() => d.HtmlFont.Italic));
			// SetField finds controls by name: the combo gets text, the numeric box a decimal and
			// the check boxes bools.
			f.SetField(d, "comboFontName", "Arial");
			f.SetField(d, "numFontSize", 5);
			f.SetField(d, "checkBold", true);
			f.SetField(d, "checkItalic", false);
			f.Click(d, "buttonOK");
			f.HtmlBecomes("<p>one <b style=\"\"><font face=\"Arial\" size=\"5\">two</font></b></p>");
		}
	}
}
