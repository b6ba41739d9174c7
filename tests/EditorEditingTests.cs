/*
 * Tests the HTML editor's editing commands and dialogs: find and replace, cut, copy and the paste
 * modes, undo and redo, line, date and symbol insertion, and HTML and text entry. Each test loads
 * markup and a selection with f.Set, acts through f.Ui, f.Click and f.SetField, and then checks
 * the HTML or the selection. The "editor" collection makes xUnit run these tests one at a time
 * with the rest of that collection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using HtmlEditorControl;
using MailClient.Common.UI;
using Xunit;
using R = HtmlEditorControl.Resources.htmleditorcontrol_base;

namespace MailClient.Tests
{
	[Collection("editor")]
	public class EditorEditingTests
	{
		private readonly EditorFixture f;

		public EditorEditingTests(EditorFixture fixture)
		{
			f = fixture;
		}

		// Closes the message box with the caption; its text.
		string Box(string caption)
		{
			Form b = null;
			// Forms deriving from FormBase are skipped, so only a plain box with this caption
			// matches.
			EditorFixture.Until(() => (b = f.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.Text == caption && !(x is FormBase)))) != null, "no box");
			// The text comes from the box's private msgbox_text field, read by reflection.
			var t = f.Ui(() => (string)b.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b));
			f.Close(b, DialogResult.OK);
			// Once the box is hidden, its ShowDialog has returned and the reset after it is queued.
			EditorFixture.Until(() => f.Ui(() => !b.Visible));
			return t;
		}

		[Fact]
		public void FindAndReplace()
		{
			f.Set("<p>a 'q\"\\&lt;, x 'Q\"\\&lt;</p>", "a", true);
			f.Ui(() => f.Editor.FindNext("'q\"\\<", true));
			EditorFixture.Until(() => f.Selection() == "'q\"\\<");
			// The second search finds nothing, because with this flag the other copy's uppercase Q
			// does not match.
			f.Ui(() => f.Editor.FindNext("'q\"\\<", true));
			Assert.Equal(R.NoMoreOccurrencesFound, Box(R.FindAndReplace3));
			EditorFixture.Until(() => f.Selection() == "");
			// With false, case is ignored: the first, lowercase copy becomes 1.
			f.Ui(() => f.Editor.FindReplaceOne("'Q\"\\<", "1", false));
			f.HtmlBecomes("<p>a 1, x 'Q\"\\&lt;</p>");
			f.Ui(() => f.Editor.FindReplaceOne("z", "1", false));
			Assert.Equal(R.AllOccurrencesHaveBeen, Box(R.FindAndReplace));
			f.Set("<p>a 'q\"\\&lt;, x 'Q\"\\&lt;</p>");
			// Both copies are replaced, and the replacement's '<' is stored as &lt;.
			f.Ui(() => f.Editor.FindReplaceAll("'q\"\\<", "<\"2'", false));
			Assert.Equal(string.Format(R.OccurrencesReplaced, 2), Box(R.FindAndReplace2));
			f.HtmlBecomes("<p>a &lt;\"2', x &lt;\"2'</p>");
		}

		[Fact]
		public void FindDialog()
		{
			f.Set("<p>a b a</p>", "b");
			f.Ui(() => f.Editor.ShowFindReplaceDialog(true));
			var d = f.Dialog<FormFindAndReplace>(R.FindAndReplace);
			Assert.Equal("b", f.Ui(() => d.Controls.Find("textFind", true)[0].Text));
			f.SetField(d, "textFind", "a");
			f.SetField(d, "textReplace", "c");
			f.Click(d, "buttonFindNext");
			EditorFixture.Until(() => f.Selection() == "a");
			// Replace acts on the a just found; Replace All then changes the one a left, so the
			// box reports 1.
			f.Click(d, "buttonReplace");
			f.HtmlBecomes("<p>c b a</p>");
			f.Click(d, "buttonReplaceAll");
			Assert.Equal(string.Format(R.OccurrencesReplaced, 1), Box(R.FindAndReplace2));
			f.HtmlBecomes("<p>c b c</p>");
			f.Close(d, DialogResult.Cancel);
		}

		[Fact]
		public void CutCopyPaste()
		{
			f.Set("<p>one <b>two</b></p>");
			f.Ui(() => { f.Editor.SelectAll(); f.Editor.Cut(); });
			f.HtmlBecomes("<p></p>");
			Assert.Equal("one two", f.Ui(() => Clipboard.GetText()));
			Assert.Equal("one <b>two</b>", f.Ui(() => ClipboardHelper.GetHtmlFromDataObject(Clipboard.GetDataObject())));
			f.Set("<p>ab</p>", "a", true);
			f.Ui(() => f.Editor.Paste());
			f.HtmlBecomes("<p>aone <b>two</b>b</p>");
			f.Select("tw");
			Assert.True(f.Ui(() =>
			{
				// Ctrl+C must still copy and report handled while ReadOnly; ReadOnly is reset in
				// the same call so later tests get an editable editor.
				f.Editor.ReadOnly = true;
				var r = f.Editor.Key(Keys.Control | Keys.C);
				f.Editor.ReadOnly = false;
				return r;
			}));
			EditorFixture.Until(() => f.Ui(() => ClipboardHelper.GetHtmlFromDataObject(Clipboard.GetDataObject())) == "<b>tw</b>");
		}

		[Theory]
		[InlineData(PasteMode.Html, false, "<p>a<u>h</u>b</p>")]
		[InlineData(PasteMode.Cancel, false, "<p>ab</p>")]
		[InlineData(PasteMode.System, true, "<p>a[<i>x</i>]b</p>")]
		[InlineData(PasteMode.SystemNoFormat, true, "<p>a[x&lt;y]b</p>")]
		[InlineData(null, false, "<p>ax&lt;yb</p>")]
		[InlineData(null, true, "<p>a[x&lt;y]b</p>")]
		public void Paste(PasteMode? m, bool before, string html)
		{
			// Rows: Html pastes the handler's <u>h</u>, Cancel pastes nothing, System pastes the
			// clipboard HTML, and SystemNoFormat and PastePlain (m null) paste the text escaped as
			// x&lt;y; BeforePaste adds the brackets.
			EventHandler<PasteNeededEventArgs> need = (s, e) => { e.Mode = m.Value; e.PasteHtml = "<u>h</u>"; };
			EventHandler<PasteEventArgs> bp = (s, e) => e.PasteHtml = "[" + e.PasteHtml + "]";
			f.Set("<p>ab</p>", "a", true);
			f.Ui(() =>
			{
				ClipboardHelper.CopyToClipboard("<i>x</i>", "x<y");
				f.Editor.PasteNeeded += need;
				if (before)
					f.Editor.BeforePaste += bp;
				if (m == null)
					f.Editor.PastePlain();
				else
					f.Editor.Paste();
				// Both handlers are removed in the same call, so the shared editor keeps none for
				// later tests.
				f.Editor.PasteNeeded -= need;
				f.Editor.BeforePaste -= bp;
			});
			f.HtmlBecomes(html);
		}

		[Fact]
		public void UndoRedoSelectAllLineDate()
		{
			f.Set("<p>ab</p>", "a", true);
			f.Ui(() => f.Editor.InsertLine());
			f.HtmlBecomes("<p>a</p><hr><p>b</p>");
			f.Ui(() => f.Editor.Undo());
			f.HtmlBecomes("<p>ab</p>");
			f.Ui(() => f.Editor.Redo());
			f.HtmlBecomes("<p>a</p><hr><p>b</p>");
			f.Ui(() => f.Editor.SelectAll());
			EditorFixture.Until(() => f.Selection() == "a\n\nb");
			f.Ui(() => f.Editor.InsertDateTime());
			// The date replaces the selection, so the HTML starts with today's long date.
			EditorFixture.Until(() => f.Html().StartsWith("<p>" + DateTime.Now.ToString("D")));
		}

		[Fact]
		public void Symbol()
		{
			f.Set("<p>ab</p>", "a", true);
			f.Ui(() => f.Editor.InsertSymbol());
			var d = f.Dialog<FormInsertSymbol>();
			Assert.False(f.Ui(() => d.Modal));
			f.Click(d, "buttonSymbol20AC");
			EditorFixture.Until(() => Regex.Replace(f.Html(), "<.*?>", "") == "a€b");
			f.Click(d, "buttonClose");
		}

		[Theory]
		[InlineData("", "<p>a</p>\n<p>b</p>", "<i>c</i>")]
		[InlineData("b", "b", "<p>a</p><p><i>c</i></p>")]
		public void EditHtml(string sel, string shown, string html)
		{
			// Rows: with no selection the dialog shows the whole document and OK replaces all of
			// it; with b selected only b is shown and replaced.
			f.Set("<p>a</p><p>b</p>", sel);
			f.Ui(() => f.Editor.EditHtml());
			var d = f.Dialog<FormEditHtml>(R.EditHtml);
			Assert.Equal(shown, f.Ui(() => d.HTML));
			f.SetField(d, "textHtml", "<i>c</i>");
			f.Click(d, "buttonOK");
			f.HtmlBecomes(html);
		}

		[Theory]
		[InlineData(false, "<p>a'\"\\&lt;</p><p>b</p>")]
		[InlineData(true, "<p>a<i>x</i>b</p>")]
		public void InsertDialogs(bool html, string expected)
		{
			f.Set("<p>ab</p>", "a", true);
			// BeginInvoke returns at once, so this thread can go on to find and fill the dialog.
			f.Editor.BeginInvoke(new MethodInvoker(html ? f.Editor.ShowInsertHtmlDialog : (MethodInvoker)f.Editor.ShowInsertTextDialog));
			var d = f.Dialog<FormEditHtml>(html ? R.EnterHtml : R.EnterText);
			// Rows: plain text has its '<' escaped and its trailing newline splits the paragraph;
			// HTML is inserted as markup.
			f.SetField(d, "textHtml", html ? "<i>x</i>" : "'\"\\<\n");
			f.Click(d, "buttonOK");
			f.HtmlBecomes(expected);
		}
	}
}
