/*
 * Tests of inserting links, images and tables, and of the dialogs the editor opens for them. Test
 * images are written as PNG files into the temporary folder D, and Img builds the base64 img tag
 * expected for such a file. Steps that use a dialog work in pairs: Read waits for the dialog and
 * reads its state on the UI thread, then Accept fills named fields and clicks OK. Commands whose
 * dialog or message box is modal are queued with BeginInvoke, so the test thread stays free to
 * find and close them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using HtmlEditorControl;
using Xunit;

namespace MailClient.Tests
{
	[Collection("editor")]
	public class EditorInsertTests
	{
		/// <summary>
		/// This is static, so it is created once per run of this class, and the fresh GUID keeps
		/// runs apart.
		/// </summary>
		private static readonly string D = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ei" + Guid.NewGuid().ToString("N"))).FullName;
		private readonly EditorFixture f;

		public EditorInsertTests(EditorFixture fixture)
		{
			f = fixture;
		}

		/// <summary>
		/// Saves a blank bitmap of the given size as PNG and returns its full path.
		/// </summary>
		private static string Png(string name, int w, int h)
		{
			var p = Path.Combine(D, name);
			using (var b = new Bitmap(w, h))
				b.Save(p, ImageFormat.Png);
			return p;
		}

		/// <summary>
		/// The size text is appended verbatim, so it must start with a space or be empty.
		/// </summary>
		private static string Img(string type, string path, string size) => "<img src=\"data:image/" + type + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path)) + "\" border=\"0\"" + size + ">";

		private string Read<T>(Func<T, string> read) where T : Form
		{
			var d = f.Dialog<T>();
			return f.Ui(() => read(d));
		}

		/// <summary>
		/// v alternates field names and values, so it must hold whole pairs; field i gets value i +
		/// 1.
		/// </summary>
		private void Accept<T>(params object[] v) where T : Form
		{
			var d = f.Dialog<T>();
			for (int i = 0; i < v.Length; i += 2)
				f.SetField(d, (string)v[i], v[i + 1]);
			f.Click(d, "buttonOK");
		}

		private string Attr()
		{
			var p = f.Get<HtmlImageProperty>(d => f.Editor.GetImageAttributes(v => d(v)));
			// All image properties are flattened into one string, so a single comparison checks
			// them.
			return $"{p.ImageSize} {p.RealSize.Width}x{p.RealSize.Height} {p.OriginalSize.Width}x{p.OriginalSize.Height} {p.OriginalImageSize} {p.Source} {p.Alt}";
		}

		private void Attr(string size, string alt = "")
		{
			// The expected text fixes the original size (1000x500, Medium) and a Source of just
			// the data URI prefix, so this only fits the big base64 test image.
			var e = size + " 1000x500 Medium data:image/png;base64 " + alt;
			// The properties are polled because they can lag a size change; the final Assert then
			// reports any mismatch.
			EditorFixture.Until(() => Attr() == e);
			Assert.Equal(e, Attr());
		}

		/// <summary>
		/// Counts the resize bars that the editor adds to tables in the page.
		/// </summary>
		private int Bars() => f.Eval("document.getElementsByClassName('table_resize_bar').length").GetInt(0);

		[Fact]
		public void LinkGiven()
		{
			f.Set("<p>one two</p>", "two");
			// With no text given, the link text is the address itself.
			f.Ui(() => f.Editor.InsertLink(new Uri("http://a.com/x")));
			f.HtmlBecomes("<p>one <a href=\"http://a.com/x\">http://a.com/x</a></p>");
			f.Select("http://a.com/x");
			// In the expected HTML, the quote and < are turned into entities in href, < is escaped
			// in the text, and the backslash and CR LF are kept.
			f.Ui(() => f.Editor.InsertLink(new Uri("http://b.org/q?a='\\\"<"), "'\"\\<\r\nz"));
			f.HtmlBecomes("<p>one <a href=\"http://b.org/q?a='\\&quot;&lt;\">'\"\\&lt;\r\nz</a></p>");
		}

		[Fact]
		public void LinkDialogAndRemove()
		{
			f.Set("<p>one two</p>", "two");
			f.Ui(() => f.Editor.InsertLink());
			// The dialog starts with the selected text as both text and link.
			Assert.Equal("two two", Read<FormEnterHref>(d => d.HrefText + " " + d.HrefLink));
			Accept<FormEnterHref>("textHrefLink", "http://c.net/");
			f.HtmlBecomes("<p>one <a href=\"http://c.net/\">two</a></p>");
			f.Select("two");
			f.Ui(() => f.Editor.InsertLink());
			Assert.Equal("http://c.net/", Read<FormEnterHref>(d => d.HrefLink));
			// Accepting an empty link removes the anchor.
			Accept<FormEnterHref>("textHrefLink", "");
			f.HtmlBecomes("<p>one two</p>");
			// The caret is collapsed after "on" inside the anchor, and RemoveLink unwraps the
			// whole anchor.
			f.Set("<p><a href=\"http://a/\">one</a> two</p>", "n", true);
			f.Ui(() => f.Editor.RemoveLink());
			f.HtmlBecomes("<p>one two</p>");
		}

		[Fact]
		public void LinkTooltip()
		{
			string url = null;
			EventHandler<LinkUrlNeededEventArgs> h = (s, e) => url = e.Url;
			f.Editor.LinkUrlNeeded += h;
			f.Set("<p><a href=\"http://a.com/x%20y\">one</a></p>");
			f.Eval("linkMouseEnter(document.querySelector('a'))");
			// The event reports the address percent-decoded, so %20 becomes a space.
			EditorFixture.Until(() => url == "http://a.com/x y");
			f.Editor.LinkUrlNeeded -= h;
		}

		[Fact]
		public void AutoUrl()
		{
			f.Set("<p>x</p>", "x", true);
			// A space after a www-prefixed word turns it into a link with the scheme prefix added;
			// the trailing space becomes &nbsp;.
			f.Ui(() => f.Editor.Type(" www.a.com "));
			f.HtmlBecomes("<p>x <a href=\"http://www.a.com\">www.a.com</a>&nbsp;</p>");
		}

		[Fact]
		public void InsertImages()
		{
			string big = Png("b.png", 1000, 500), small = Png("s.png", 100, 50), svg = D + "/v.svg", bad = D + "/x.png";
			File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\"/>");
			File.WriteAllText(bad, "x");
			f.Set("<p>a</p>", "a", true);
			// Small fits the 1000x500 image to 300x150 with its ratio kept; the src is a file path
			// because base64 is off.
			f.Ui(() => f.Editor.DefaultImageInsertSize = ImageSize.Small);
			f.Ui(() => f.Editor.InsertImage(big));
			f.HtmlBecomes("<p>a<img src=\"file://" + big + "\" border=\"0\" width=\"300\" height=\"150\"></p>");
			f.Set("<p>a</p>", "a", true);
			f.Ui(() =>
			{
				f.Editor.InsertImagesAsBase64Encoded = true;
				// The missing file adds nothing. The 100x50 image gets no size attributes, and the
				// sizeless SVG gets 300x200.
				f.Editor.InsertImage(D + "/no.png");
				f.Editor.InsertImage(small);
				f.Editor.InsertImage(svg);
			});
			var html = "<p>a" + Img("png", small, "") + Img("svg+xml", svg, " width=\"300\" height=\"200\"") + "</p>";
			f.HtmlBecomes(html);
			// The invalid file brings up a modal "Image Error" box, so it is queued instead of run
			// through Ui, which would block until it closed.
			f.Editor.BeginInvoke(new MethodInvoker(() => f.Editor.InsertImage(bad)));
			f.Close(f.Dialog<Form>("Image Error"), DialogResult.OK);
			f.Ui(() => f.Editor.InsertImagesAsBase64Encoded = false);
			// The failed insert leaves the HTML as it was.
			Assert.Equal(html, f.Html());
		}

		[Fact]
		public void ImageEdits()
		{
			var big = Png("a.png", 1000, 500);
			f.Set("<p>a</p>", "a", true);
			f.Ui(() =>
			{
				f.Editor.DefaultImageInsertSize = ImageSize.Small;
				f.Editor.InsertImagesAsBase64Encoded = true;
				f.Editor.InsertImage(big);
				f.Editor.InsertImagesAsBase64Encoded = false;
			});
			// Clicking the image selects it, so the image commands that follow act on it.
			f.Eval("document.querySelector('img').click()");
			Attr("Small 300x150");
			// Default gives the original 1000x500 and Medium 640x320. Size(100,100) is fitted to
			// 100x50 by ratio, and with both flags false 50x60 is taken as given.
			f.Ui(() => f.Editor.SetImageSize(ImageSize.Default));
			Attr("Default 1000x500");
			f.Ui(() => f.Editor.SetImageSize(ImageSize.Medium));
			Attr("Medium 640x320");
			f.Ui(() => f.Editor.SetImageSize(new Size(100, 100)));
			Attr("Custom 100x50");
			f.Ui(() => f.Editor.SetImageSize(new Size(50, 60), false, false));
			Attr("Custom 50x60");
			// This is called directly off the UI thread: Custom can't be set without a Size.
			Assert.Throws<ArgumentException>(() => f.Editor.SetImageSize(ImageSize.Custom));
			f.Editor.BeginInvoke(new MethodInvoker(f.Editor.ShowImageProperties));
			Assert.Equal("50 60 False", Read<FormImageProperties>(d => d.ImageWidth + " " + d.ImageHeight + " " + d.EnlargeSmaller));
			// Asking for 2000x2000 ends as 1000x500, the original size, per the next check.
			Accept<FormImageProperties>("numWidth", 2000, "numHeight", 2000);
			f.Ui(() => f.Editor.SetImageAlt("'\"<"));
			Attr("Custom 1000x500", "'\"<");
			f.Ui(() => f.Editor.InsertImageAsLink());
			// The first 22 characters of the prefilled link are the data URI prefix up to its
			// comma.
			Assert.Equal("data:image/png;base64,'\"<", Read<FormEnterImageAsLink>(d => d.HrefLink.Substring(0, 22) + d.AltText));
			Accept<FormEnterImageAsLink>("textHrefLink", "http://x/i.png");
			// {0} is the path part, and alt is written with " and < as entities.
			var img = "<p>a<img src=\"http://{0}.png\" border=\"0\" width=\"1000\" height=\"500\" alt=\"'&quot;&lt;\"></p>";
			f.HtmlBecomes(string.Format(img, "x/i"));
			// The apostrophe in the new src is kept as it is.
			f.Ui(() => f.Editor.SetImageSrc("http://y/j'.png"));
			f.HtmlBecomes(string.Format(img, "y/j'"));
			f.Set("<p>a</p>", "a", true);
			f.Ui(() => f.Editor.InsertImageAsLink());
			// With no image selected, the dialog starts with only the scheme prefix, and the
			// inserted image gets no size attributes.
			Assert.Equal("http://", Read<FormEnterImageAsLink>(d => d.HrefLink));
			Accept<FormEnterImageAsLink>("textHrefLink", "http://x/i.png", "textAltText", "c");
			f.HtmlBecomes("<p>a<img src=\"http://x/i.png\" border=\"0\" alt=\"c\"></p>");
		}

		[Fact]
		public void Tables()
		{
			f.Set("<p>a</p>", "a", true);
			f.Ui(() => f.Editor.InsertTable(2, 1));
			// The arguments give 2 rows of 1 column with default attributes, and each empty cell
			// holds a <br>.
			f.HtmlBecomes("<p>a</p><table border=\"1\" align=\"left\" cellpadding=\"1\" cellspacing=\"2\" title=\"\" summary=\"\" width=\"100%\"><tbody><tr><td><br></td></tr><tr><td><br></td></tr></tbody><tfoot></tfoot></table>");
			f.Set("<table><tbody><tr><td>a</td><td>b</td></tr><tr><td>c</td><td>d</td></tr></tbody></table>", "a", true);
			f.Ui(() =>
			{
				// The caret is in cell "a", so the row and column of "a" are removed, leaving only
				// "d".
				f.Editor.DeleteTableRow();
				f.Editor.DeleteTableColumn();
			});
			f.HtmlBecomes("<table><tbody><tr><td>d</td></tr></tbody></table>");
			f.Ui(() =>
			{
				f.Editor.InsertTableRow();
				f.Editor.InsertTableColumn();
			});
			f.HtmlBecomes("<table><tbody><tr><td>d</td><td><br></td></tr><tr><td><br></td><td><br></td></tr></tbody></table>");
			// The resize bars appear after the edits, and Cleanup removes every one.
			EditorFixture.Until(() => Bars() == 2);
			f.Ui(() => f.Editor.Cleanup());
			EditorFixture.Until(() => Bars() == 0);
		}

		[Fact]
		public void TableEdit()
		{
			// t is the table's opening through its first cell, and each use appends its own
			// closing tags.
			var t = "<table border=\"2\" width=\"50%\" summary=\"s\" title=\"t\" align=\"right\" cellpadding=\"3\" cellspacing=\"4\"><caption>c</caption><tbody><tr><td>a</td>";
			f.Set(t + "</tr></tbody></table>", "a", true);
			f.Ui(() => f.Editor.InsertOrEditTable());
			Assert.Equal("c t s Right 2 1x1 3 4 50 Percent", Read<FormTableProperties>(d =>
			{
				var p = d.TableProperties;
				return $"{p.CaptionText} {p.Title} {p.Summary} {p.TableAlignment} {p.BorderSize} {p.TableRows}x{p.TableColumns} {p.CellPadding} {p.CellSpacing} {p.TableWidth} {p.TableWidthMeasurement}";
			}));
			// Raising the rows to 2 adds a row with one empty cell, and the attributes read above
			// are kept.
			Accept<FormTableProperties>("numRows", 2);
			f.HtmlBecomes(t + "</tr><tr><td><br></td></tr></tbody></table>");
			f.Ui(() => f.Editor.InsertOrEditTable());
			Accept<FormTableProperties>("numColumns", 2);
			f.HtmlBecomes(t + "<td><br></td></tr><tr><td><br></td><td><br></td></tr></tbody></table>");
		}
	}
}
