/*
 * Tests of editor state, events and input on the shared editor. xUnit creates a new instance for
 * each test and calls Dispose after it, which resets the flags and detaches the event counters, so
 * later tests see the defaults. m and s count Modified and SelectionChanged once Count attaches
 * them. Type sends key presses and waits for the HTML, and At turns a text on the page into a
 * client point.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using HtmlEditorControl;
using Xunit;

namespace MailClient.Tests
{
	[Collection("editor")]
	public class EditorStateTests : IDisposable
	{
		private readonly EditorFixture f;
		private int m, s;

		public EditorStateTests(EditorFixture fixture)
		{
			f = fixture;
		}

		public void Dispose() => f.Ui(() =>
		{
			var e = f.Editor;
			e.ReadOnly = e.CapitalizeFirstLetter = false;
			e.ShortcutsEnabled = e.ShortcutsFormattingEnabled = true;
			e.Modified -= M;
			e.SelectionChanged -= S;
		});

		private void M(object x, EventArgs y) => m++;

		private void S(object x, EventArgs y) => s++;

		private void Count() => f.Ui(() =>
		{
			f.Editor.Modified += M;
			f.Editor.SelectionChanged += S;
		});

		private void Type(string text, string html)
		{
			f.Ui(() => f.Editor.Type(text));
			f.HtmlBecomes(html);
		}

		private Point At(string text)
		{
			f.Select(text);
			// The two scripts run in one Eval, and b from the first is visible to the second. The
			// point is 2px inside the left edge, vertically centred, read from indices 0 and 1.
			var r = f.Eval("var b = getSelection().getRangeAt(0).getBoundingClientRect(); b.left + 2", "b.top + b.height / 2");
			return new Point((int)r.GetDouble(0), (int)r.GetDouble(1));
		}

		[Fact]
		public void ModifiedAndSelectionChanged()
		{
			Count();
			f.Set("<p>one</p>", "one");
			EditorFixture.Until(() => s > 0);
			Type("x", "<p>x</p>");
			EditorFixture.Until(() => m > 0);
		}

		[Fact]
		public void TypedBeforeLoadInsertedOnce()
		{
			// Text typed before the page loads ends up in the page exactly once.
			var e = f.Open(x => x.Type("abc"));
			EditorFixture.Until(() => f.Html(e) == "abc");
			var loaded = f.Ui(() =>
			{
				// Subscribing before Load means the Completed event can't be missed.
				var completed = EditorFixture.Completed(e);
				e.Load("data:text/html,<p>two</p>");
				return completed;
			});
			Assert.True(loaded.Wait(30000));
			Assert.Equal("<p>two</p>", f.Html(e));
			f.Ui(() => e.FindForm().Close());
		}

		[Fact]
		public void NestedSuspend()
		{
			var fr = f.Editor.Browser.GetMainFrame();
			f.Set("<p>a</p>", "a", true);
			Count();
			// After two suspends and one resume, events stay suspended, so typing leaves m at 0
			// until the second resume.
			f.Ui(() => { f.Editor.SuspendModifyEvents(fr); f.Editor.SuspendModifyEvents(fr); f.Editor.ResumeModifyEvents(fr); });
			// The result is unused; the round trip waits for the page before typing.
			f.Html();
			Type("b", "<p>ab</p>");
			Assert.Equal(0, f.Ui(() => m));
			f.Ui(() => f.Editor.ResumeModifyEvents(fr));
			f.Html();
			Type("c", "<p>abc</p>");
			EditorFixture.Until(() => m > 0);
		}

		[Fact]
		public void SelectionAttributes()
		{
			f.Set("<table><tr><td>one</td></tr></table><p>hello world</p>", "wor", true);
			var a = f.Get<HtmlSelectionProperty>(d => f.Editor.GetSelectionAttributes(p => d(p)));
			// The caret is after "wor", so the word is "world" at position 3, outside the table.
			Assert.Equal("world/3/False", a.CurrentWord + "/" + a.PositionInsideWord + "/" + a.TableSelected);
			f.Select("on", true);
			Assert.True(f.Get<HtmlSelectionProperty>(d => f.Editor.GetSelectionAttributes(p => d(p))).TableSelected);
		}

		[Fact]
		public void WordAt()
		{
			f.Set("<p>hello world</p>");
			var p = At("orl");
			f.Select("hello");
			// This returns the word at p followed by the current selection; move and sel decide
			// whether the selection follows.
			Func<bool, bool, string> w = (move, sel) => f.Get<string>(d => f.Editor.GetWordAt(p, move, sel, false, x => d(x))) + f.Selection();
			Assert.Equal("worldhello", w(false, false));
			Assert.Equal("worldworld", w(false, true));
			f.Select("hello");
			Assert.Equal("world", w(true, false));
		}

		[Fact]
		public void PasteContextAndCaretOnStart()
		{
			f.Set("<p>one <b>two</b></p>", "tw", true);
			// This reports the tag of the inline element holding the caret: B inside bold, and
			// empty at the start of the paragraph's text.
			Assert.Equal("B", f.Get<string>(d => f.Editor.GetPasteContext(h => d(h))));
			f.Ui(() => f.Editor.SetCaretOnStart());
			Assert.Equal("", f.Get<string>(d => f.Editor.GetPasteContext(h => d(h))));
		}

		[Fact]
		public void DropTextAndHtml()
		{
			f.Set("<p>one two</p>");
			// Only the part between the fragment markers is inserted, at the point found for "ne".
			Drop(new DataObject(DataFormats.Html, "Version:0.9\r\n<html><body><!--StartFragment--><b>x</b><!--EndFragment--></body></html>"), "ne");
			f.HtmlBecomes("<p>o<b>x</b>ne two</p>");
			Drop(new DataObject(DataFormats.Text, "new "), "two");
			f.HtmlBecomes("<p>o<b>x</b>ne new two</p>");
		}

		private void Drop(DataObject d, string at)
		{
			var p = At(at);
			f.Ui(() =>
			{
				// DragEventArgs carries screen coordinates, so the client point is converted
				// first.
				p = f.Editor.PointToScreen(p);
				f.Editor.Drop(new DragEventArgs(d, 0, p.X, p.Y, DragDropEffects.Copy, DragDropEffects.Copy));
			});
		}

		[Fact]
		public void ReadOnlyCopiesOnly()
		{
			f.Set("<p>one</p>", "one");
			f.Ui(() => f.Editor.ReadOnly = true);
			// ReadOnly clears contentEditable: Ctrl+B goes unhandled, but Ctrl+C is still handled
			// and copies.
			Assert.False(f.Eval("document.body.isContentEditable").GetBool(0));
			Assert.False(f.Ui(() => f.Editor.Key(Keys.Control | Keys.B)));
			f.Ui(() => Clipboard.Clear());
			Assert.True(f.Ui(() => f.Editor.Key(Keys.Control | Keys.C)));
			EditorFixture.Until(() => f.Ui(() => Clipboard.GetText()) == "one");
		}

		[Fact]
		public void ShortcutsDisabled()
		{
			f.Set("<p>one</p>", "one");
			Type("two", "<p>two</p>");
			f.Select("two");
			f.Ui(() => f.Editor.ShortcutsEnabled = f.Editor.ShortcutsFormattingEnabled = false);
			// With shortcuts off the keys still report handled, yet the HTML stays unchanged.
			foreach (var k in new[] { Keys.B, Keys.X, Keys.Z })
				Assert.True(f.Ui(() => f.Editor.Key(Keys.Control | k)));
			f.Html();
			Assert.Equal("<p>two</p>", f.Html());
		}

		[Fact]
		public void CapitalizeFirstLetter()
		{
			f.Set("<p>a</p>", "a");
			f.Ui(() => f.Editor.CapitalizeFirstLetter = true);
			f.Html();
			// The first letter and the first letter after ". " are capitalised.
			Type("hi. so", "<p>Hi. So</p>");
			f.Set("<p>a</p>", "a");
			f.Ui(() => f.Editor.CapitalizeFirstLetter = false);
			f.Html();
			Type("hi", "<p>hi</p>");
		}

		[Fact]
		public void EscapeAndSvg()
		{
			// Quotes and < become entities and CRLF becomes <br>; three spaces become a space and
			// two &nbsp;. SVG detection ignores case and accepts a data URI or a .svg name.
			Assert.Equal("&quot;a&quot; &lt;b<br>c &nbsp;&nbsp;d", HtmlEditorBrowser.HtmlEscapePlain("\"a\" <b\r\nc   d"));
			Assert.True(HtmlEditorBrowser.IsSvgImage("DATA:image/svg+xml;base64,x"));
			Assert.True(HtmlEditorBrowser.IsSvgImage("/a/b.SvG"));
			Assert.False(HtmlEditorBrowser.IsSvgImage("/a/b.png"));
		}
	}
}
