using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HtmlEditorControl;
using MailClient.Common.UI.Controls.CefWebBrowserEx;
using Xilium.CefGlue;
using Xunit;

namespace MailClient.Tests
{
	[CollectionDefinition("editor")]
	public class EditorCollection : ICollectionFixture<EditorFixture>
	{
	}

	/// <summary>
	/// The editor as a host uses it, with the input that the window system would give it.
	/// </summary>
	public class TestEditor : HtmlEditorBrowser
	{
		public bool Key(Keys keys)
		{
			var message = new Message();
			return ProcessCmdKey(ref message, keys);
		}

		public void Release(Keys keys) => OnKeyUp(new KeyEventArgs(keys));

		public void Type(string text)
		{
			foreach (var c in text)
				OnKeyPress(new KeyPressEventArgs(c));
		}

		public void Drop(DragEventArgs e) => OnDragDrop(e);
	}

	/// <summary>
	/// One UI thread with an editor on a real page; tests call into it and wait for its callbacks.
	/// </summary>
	public class EditorFixture : IDisposable
	{
		// Selects the first occurrence of a text in the page, or puts the caret after it.
		private const string SelectScript = "function testSelect(t, collapse) { var w = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT), n; "
			+ "while (n = w.nextNode()) { var i = n.data.indexOf(t); if (i >= 0) { var r = document.createRange(); r.setStart(n, i); r.setEnd(n, i + t.length); "
			+ "if (collapse) r.collapse(false); var s = document.getSelection(); s.removeAllRanges(); s.addRange(r); return true; } } return false; }";

		private readonly Form main;

		public TestEditor Editor { get; }

		public EditorFixture()
		{
			CefRuntime.Initialize(new CefMainArgs(new string[0]), new CefSettings(), new CefWebBrowserExApp(), IntPtr.Zero);
			var created = new ManualResetEventSlim();
			Form form = null;
			var thread = new Thread(() =>
			{
				form = new Form();
				form.Load += (s, e) => created.Set();
				Application.Run(form);
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			created.Wait();
			main = form;
			Editor = Open();
		}

		public void Dispose()
		{
			Ui(() => main.Close());
			CefRuntime.Shutdown();
		}

		// Not Invoke: under Mono, BeginInvoke never reaches a form that was created inside an Invoke.
		public T Ui<T>(Func<T> func) => (T)main.EndInvoke(main.BeginInvoke(func));

		public void Ui(Action action) => main.EndInvoke(main.BeginInvoke(action));

		/// <summary>
		/// Shows a new editor in a form of its own and waits until its page is loaded.
		/// </summary>
		public TestEditor Open(Action<TestEditor> beforeLoad = null)
		{
			ManualResetEventSlim completed = null;
			var editor = Ui(() =>
			{
				var form = new Form { Width = 800, Height = 600 };
				var created = new TestEditor { Dock = DockStyle.Fill };
				completed = Completed(created);
				form.Controls.Add(created);
				beforeLoad?.Invoke(created);
				form.Show();
				return created;
			});
			Assert.True(completed.Wait(30000));
			return editor;
		}

		/// <summary>
		/// Set once the editor's next page has loaded completely.
		/// </summary>
		public static ManualResetEventSlim Completed(TestEditor editor)
		{
			var completed = new ManualResetEventSlim();
			editor.DocumentChange += (s, e) =>
			{
				if (e.ChangeType == DocumentChangeType.Completed)
					completed.Set();
			};
			return completed;
		}

		public T Get<T>(Action<Action<T>> start)
		{
			var result = new TaskCompletionSource<T>();
			Ui(() => start(value => result.TrySetResult(value)));
			Assert.True(result.Task.Wait(10000), "no callback");
			return result.Task.Result;
		}

		public CefListValue Eval(params string[] scripts) => Get<CefListValue>(done => Editor.EvaluateJavaScript(scripts, message => done(message.Arguments)));

		public string Html(TestEditor editor = null) => Get<string>(done => (editor ?? Editor).GetCleanedInnerHtml(html => done(html), HtmlCleanType.All));

		/// <summary>
		/// Replaces the page's body and selects the given text (or puts the caret after it).
		/// </summary>
		public void Set(string html, string select = null, bool collapse = false)
		{
			Ui(() => Editor.SetInnerHtml(html));
			Select(select ?? "", collapse);
		}

		public void Select(string text, bool collapse = false)
		{
			Assert.True(Eval(SelectScript + "testSelect('" + text.Replace("'", "\\'") + "', " + (collapse ? "true" : "false") + ");").GetBool(0));
		}

		public string Selection() => Eval("getSelection().toString()").GetString(0);

		public static void Until(Func<bool> condition, string because = null)
		{
			for (int i = 0; i < 200 && !condition(); i++)
				Thread.Sleep(50);
			Assert.True(condition(), because);
		}

		public void HtmlBecomes(string expected)
		{
			string html = null;
			for (int i = 0; i < 200 && (html = Html()) != expected; i++)
				Thread.Sleep(50);
			Assert.Equal(expected, html);
		}

		/// <summary>
		/// Waits for an open form of type T (a dialog or message box that a job opened) whose caption fits.
		/// </summary>
		public T Dialog<T>(string caption = null) where T : Form
		{
			T form = null;
			Until(() => (form = Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (caption == null || f.Text == caption)))) != null, "no dialog " + typeof(T).Name + " " + caption);
			return form;
		}

		public void Close(Form form, DialogResult result) => Ui(() => form.DialogResult = result);

		public void SetField(Form form, string name, object value) => Ui(() =>
		{
			var control = form.Controls.Find(name, true).Single();
			if (control is CheckBox check)
				check.Checked = (bool)value;
			else if (control is NumericUpDown number)
				number.Value = Convert.ToDecimal(value);
			else
				control.Text = (string)value;
		});

		public void Click(Form form, string name) => Ui(() => ((Button)form.Controls.Find(name, true).Single()).PerformClick());
	}
}
