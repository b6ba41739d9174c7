// Stand-in for CefGlue: a control showing a headless Chromium page (screencast frames) and handing it the control's mouse and keyboard input.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Xilium.CefGlue.WindowsForms
{
	public sealed class LoadStartEventArgs : EventArgs
	{
		internal LoadStartEventArgs(CefFrame frame) => Frame = frame;
		public CefFrame Frame { get; }
	}

	public sealed class LoadEndEventArgs : EventArgs
	{
		internal LoadEndEventArgs(CefFrame frame) => Frame = frame;
		public CefFrame Frame { get; }
		/// <summary>
		/// Always 200 here; the library gives the response's real status code.
		/// </summary>
		public int HttpStatusCode => 200;
	}

	public sealed class LoadingStateChangeEventArgs : EventArgs
	{
		/// <summary>
		/// Always false here, and raised only after a load ends; the library reports each change of
		/// the loading state.
		/// </summary>
		public bool Loading => false;
	}

	public class CefWebClient
	{
		public CefWebClient(CefWebBrowser core) { }
		protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message) => false;
	}

	/// <summary>
	/// The page is painted from PNG screencast frames, and input reaches it as DevTools events,
	/// whereas the library's control hosts Chromium's own window, which takes input directly.
	/// </summary>
	public class CefWebBrowser : Control
	{
		private static readonly Dictionary<Keys, string> keyNames = new Dictionary<Keys, string> { [Keys.Enter] = "Enter", [Keys.Back] = "Backspace",
			[Keys.Delete] = "Delete", [Keys.Left] = "ArrowLeft", [Keys.Up] = "ArrowUp", [Keys.Right] = "ArrowRight", [Keys.Down] = "ArrowDown", [Keys.Home] = "Home", [Keys.End] = "End" };
		private Bitmap screen;
		private int clicks;

		public CefWebBrowser()
		{
			SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
			BackColor = Color.White;
			MouseDown += (s, e) =>
			{
				Focus();
				Mouse("mousePressed", e, clicks = e.Clicks);
			};
			MouseUp += (s, e) => Mouse("mouseReleased", e, clicks);
			MouseMove += (s, e) => Mouse("mouseMoved", e);
			MouseWheel += (s, e) => Mouse("mouseWheel", e);
			KeyDown += (s, e) => Key("rawKeyDown", e);
			KeyUp += (s, e) => Key("keyUp", e);
			KeyPress += (s, e) =>
			{
				// A Ctrl+letter key's control character goes too, as CEF's window sends it after the keydown: Chromium drops the char that follows a keydown it handled.
				if (!e.Handled && (e.KeyChar >= ' ' || e.KeyChar == '\r' || e.KeyChar >= (char)1 && e.KeyChar <= (char)26 && (ModifierKeys & Keys.Control) != 0))
					Browser?.Call("Input.dispatchKeyEvent", new { type = "char", text = e.KeyChar.ToString(), modifiers = Modifiers(ModifierKeys) });
			};
		}

		public string StartUrl { get; set; } = "about:blank";
		public CefBrowser Browser { get; private set; }
		public event EventHandler BrowserCreated;
		public event EventHandler<LoadStartEventArgs> LoadStarted;
		public event EventHandler<LoadEndEventArgs> LoadEnd;
		public event EventHandler<LoadingStateChangeEventArgs> LoadingStateChange;

		protected virtual CefWebClient CreateWebClient() => new CefWebClient(this);

		protected virtual void OnBrowserAfterCreated(CefBrowser browser) => BrowserCreated?.Invoke(this, EventArgs.Empty);

		internal void Ui(Action action) => CefRuntime.Try(() => BeginInvoke(action));

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			if (!CefRuntime.IsInitialized || Browser != null)
				return;
			var client = CreateWebClient();
			Task.Run(() =>
			{
				var target = (string)CefRuntime.Send("Target.createTarget", new { url = "about:blank" }, null).Result["result"]["targetId"];
				var browser = new CefBrowser(this, client, target, (string)CefRuntime.Send("Target.attachToTarget", new { targetId = target, flatten = true }, null).Result["result"]["sessionId"]);
				CefRuntime.Sessions[browser.SessionId] = browser.OnEvent;
				browser.Call("Page.enable");
				browser.Call("Runtime.enable");
				browser.Call("Emulation.setFocusEmulationEnabled", new { enabled = true });
				SetMetrics(browser);
				browser.Call("Input.setInterceptDrags", new { enabled = true });
				browser.Call("Page.startScreencast", new { format = "png" }).Wait();
				Ui(() =>
				{
					Browser = browser;
					OnBrowserAfterCreated(browser);
					browser.GetMainFrame().LoadUrl(StartUrl);
				});
			});
		}

		private void SetMetrics(CefBrowser browser) => browser?.Call("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, ClientSize.Width), height = Math.Max(1, ClientSize.Height), deviceScaleFactor = 1, mobile = false });

		protected override void OnClientSizeChanged(EventArgs e)
		{
			base.OnClientSizeChanged(e);
			SetMetrics(Browser);
		}

		internal void OnEvent(CefBrowser browser, string method, JObject parameters)
		{
			// Events can arrive before Browser is set on the UI thread; load events before then are those of the blank
			// page that the target starts with, not of a load of the control's.
			var frame = browser.GetMainFrame();
			var mainFrameLoad = Browser == browser && (string)parameters["frameId"] == browser.TargetId;
			if (method == "Page.frameStartedLoading" && mainFrameLoad)
				Ui(() => LoadStarted?.Invoke(this, new LoadStartEventArgs(frame)));
			else if (method == "Page.frameStoppedLoading" && mainFrameLoad)
				Ui(() =>
				{
					LoadEnd?.Invoke(this, new LoadEndEventArgs(frame));
					LoadingStateChange?.Invoke(this, new LoadingStateChangeEventArgs());
				});
			else if (method == "Page.screencastFrame")
			{
				browser.Call("Page.screencastFrameAck", new { sessionId = (int)parameters["sessionId"] });
				using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)parameters["data"]))))
				{
					var bitmap = new Bitmap(image);
					Ui(() =>
					{
						screen?.Dispose();
						screen = bitmap;
						Invalidate();
					});
				}
			}
			else if (method == "Input.dragIntercepted")
			{
				var items = parameters["data"]["items"];
				Func<string, string> item = type => (string)items.FirstOrDefault(i => (string)i["mimeType"] == type)?["data"];
				Ui(() =>
				{
					var position = PointToClient(MousePosition);
					browser.Call("Input.dispatchDragEvent", new { type = "dragCancel", x = position.X, y = position.Y, data = parameters["data"] });
					Mouse("mouseReleased", new MouseEventArgs(MouseButtons.Left, 1, position.X, position.Y, 0));
					OnStartDragging(item("text/html"), item("text/plain"));
				});
			}
		}

		protected virtual void OnStartDragging(string html, string text)
		{
			var data = new DataObject();
			const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
			string start = "<html><body><!--StartFragment-->", end = "<!--EndFragment--></body></html>";
			int headerLength = string.Format(header, 0, 0, 0, 0).Length, fragment = headerLength + Encoding.UTF8.GetByteCount(start), fragmentEnd = fragment + Encoding.UTF8.GetByteCount(html ?? "");
			data.SetData(DataFormats.Html, string.Format(header, headerLength, fragmentEnd + end.Length, fragment, fragmentEnd) + start + html + end);
			data.SetData(DataFormats.Text, text ?? "");
			DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (screen != null)
				e.Graphics.DrawImage(screen, ClientRectangle);
			else
				base.OnPaint(e);
		}

		private static int Modifiers(Keys keys) => ((keys & Keys.Alt) != 0 ? 1 : 0) | ((keys & Keys.Control) != 0 ? 2 : 0) | ((keys & Keys.Shift) != 0 ? 8 : 0);

		/// <summary>
		/// Horizontal wheel movement is not passed on: deltaX is always 0 and deltaY is the negated
		/// Delta, whereas Chromium's own window gets both directions.
		/// </summary>
		private void Mouse(string type, MouseEventArgs e, int clickCount = 0) => Browser?.Call("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, modifiers = Modifiers(ModifierKeys), clickCount,
			button = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "none", deltaX = 0, deltaY = -e.Delta });

		protected override bool IsInputKey(Keys keyData) => keyNames.ContainsKey(keyData & Keys.KeyCode) || base.IsInputKey(keyData);

		private void Key(string type, KeyEventArgs e)
		{
			// Ctrl+letter keys that the control has not handled go to the page as well, as CEF's window hands them to Chromium.
			var letter = e.Control && e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z;
			// Only the named keys and Ctrl+letters are sent as key events; other keys reach the
			// page only as KeyPress characters, whereas Chromium's own window receives every key.
			if (!e.Handled && (keyNames.TryGetValue(e.KeyCode, out var name) || letter))
				Browser?.Call("Input.dispatchKeyEvent", new { type, windowsVirtualKeyCode = e.KeyValue, key = name ?? e.KeyCode.ToString().ToLower(), code = name ?? "Key" + e.KeyCode, modifiers = Modifiers(e.Modifiers) });
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && Browser != null && CefRuntime.Sessions.TryRemove(Browser.SessionId, out _))
				CefRuntime.Try(() => CefRuntime.Send("Target.closeTarget", new { targetId = Browser.TargetId }, null));
			base.Dispose(disposing);
		}
	}
}
