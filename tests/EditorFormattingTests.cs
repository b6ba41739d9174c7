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

		[Fact]
		public void BoldItalicUnderlineAndRemove()
		{
			f.Set("<p>one two</p>", "two");
			f.Ui(() => f.Editor.FormatBold());
			f.HtmlBecomes("<p>one <b>two</b></p>");
			Assert.True(f.Ui(() => f.Editor.Key(Keys.Control | Keys.I)));
			f.HtmlBecomes("<p>one <b><i>two</i></b></p>");
			f.Ui(() => f.Editor.FormatRemove());
			f.HtmlBecomes("<p>one two</p>");
		}
	}
}
