using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using MailClient.Utils.Text;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;

namespace MailClient.Common.UI.Controls.CefWebBrowserEx
{
	public delegate void MessageDelegateWithFrame(CefProcessMessage message, CefFrame frame);

	public delegate void HtmlCallback(string html);

	public enum DocumentChangeType { Loaded, Completed, Replaced, Edited }

	public enum HtmlCleanType { All }

	public class DocumentChangeEventArgs : EventArgs
	{
		public DocumentChangeEventArgs(DocumentChangeType changeType, CefFrame frame)
		{
			ChangeType = changeType;
			Frame = frame;
		}

		public DocumentChangeType ChangeType { get; }

		public CefFrame Frame { get; }
	}

	/// <summary>A browser control for editing: script evaluation with results, page-to-host messages, document change events.</summary>
	public class CefWebBrowserEx : CefWebBrowser
	{
		// The contents of the selection, cloned into a detached div, inside shallow copies of the range's inline ancestors up
		// to its block (as Chromium's own copy keeps the formatting that encloses the selection).
		private const string SelectionDiv = "(function() { var s = window.getSelection(), d = document.createElement('div'); for (var i = 0; i < s.rangeCount; i++) { "
			+ "var r = s.getRangeAt(i), c = r.cloneContents(), e = r.commonAncestorContainer; "
			+ "for (e = e.nodeType == 1 ? e : e.parentElement; e && e != document.body && /^inline/.test(getComputedStyle(e).display); e = e.parentElement) { var w = e.cloneNode(false); w.appendChild(c); c = w; } "
			+ "d.appendChild(c); } return d; })()";
		private const string SelectionText = "window.getSelection().toString()";

		private readonly Dictionary<int, Action<CefProcessMessage>> evaluateCallbacks = new Dictionary<int, Action<CefProcessMessage>>();
		private readonly Dictionary<string, MessageDelegateWithFrame> messageDelegates = new Dictionary<string, MessageDelegateWithFrame>();
		private int lastRequestId;
		private bool editable;

		public CefWebBrowserEx()
		{
			LoadEnd += (sender, e) =>
			{
				if (e.Frame.IsMain)
				{
					Editable = editable;
					OnDocumentChange(new DocumentChangeEventArgs(DocumentChangeType.Loaded, e.Frame));
				}
			};
			LoadingStateChange += (sender, e) =>
			{
				if (!e.Loading)
					OnDocumentChange(new DocumentChangeEventArgs(DocumentChangeType.Completed, Browser.GetMainFrame()));
			};
		}

		public event EventHandler<DocumentChangeEventArgs> DocumentChange;

		public List<string> CustomCleanupIds { get; } = new List<string>();

		public List<string> CustomCleanupCssIds { get; } = new List<string>();

		public List<string> CustomCleanupClassNames { get; } = new List<string>();

		/// <summary>True while a drag that this browser started runs.</summary>
		public bool IsDragging { get; private set; }

		/// <summary>The body's contentEditable; applied again after each load.</summary>
		public bool Editable
		{
			get { return editable; }
			set
			{
				editable = value;
				ExecuteJavaScript("if (document.body) document.body.contentEditable = '" + (value ? "true" : "false") + "';");
			}
		}

		protected virtual void OnDocumentChange(DocumentChangeEventArgs e)
		{
			DocumentChange?.Invoke(this, e);
		}

		protected override CefWebClient CreateWebClient()
		{
			return new WebClient(this);
		}

		protected override void OnStartDragging(string html, string text)
		{
			IsDragging = true;
			try
			{
				base.OnStartDragging(html, text);
			}
			finally
			{
				IsDragging = false;
			}
		}

		/// <summary>Routes evaluate replies to their request's callback and other messages by name to their delegates.</summary>
		public bool HandleProcessMessage(CefFrame frame, CefProcessMessage message)
		{
			var name = message.Name;
			if (name.StartsWith(CefWebBrowserExApp.EvaluateReply))
			{
				Action<CefProcessMessage> callback;
				lock (evaluateCallbacks)
				{
					int id = int.Parse(name.Substring(CefWebBrowserExApp.EvaluateReply.Length), CultureInfo.InvariantCulture);
					if (evaluateCallbacks.TryGetValue(id, out callback))
						evaluateCallbacks.Remove(id);
				}
				callback?.Invoke(message);
				return true;
			}
			if (!messageDelegates.TryGetValue(name, out var messageDelegate))
				return false;
			messageDelegate(message, frame);
			return true;
		}

		public void AddMessageReceiveDelegate(string messageName, MessageDelegateWithFrame messageDelegate)
		{
			messageDelegates.TryGetValue(messageName, out var existing);
			messageDelegates[messageName] = existing + messageDelegate;
		}

		public void EvaluateJavaScript(string code, Action<CefProcessMessage> callback)
		{
			EvaluateJavaScript(new[] { code }, callback);
		}

		/// <summary>Runs the scripts in the main frame; the callback's message holds script i's value at index i (null if it failed).</summary>
		public void EvaluateJavaScript(string[] codes, Action<CefProcessMessage> callback)
		{
			var frame = Browser?.GetMainFrame();
			if (frame == null)
				return;
			int id;
			lock (evaluateCallbacks)
			{
				id = ++lastRequestId;
				evaluateCallbacks[id] = callback;
			}
			var message = CefProcessMessage.Create(CefWebBrowserExApp.EvaluateRequest + id.ToString(CultureInfo.InvariantCulture));
			for (int i = 0; i < codes.Length; i++)
				message.Arguments.SetString(i, codes[i]);
			frame.SendProcessMessage(CefProcessId.Renderer, message);
		}

		public void ExecuteJavaScript(string code)
		{
			ExecuteJavaScript(code, Browser?.GetMainFrame());
		}

		public void ExecuteJavaScript(string code, CefFrame frame)
		{
			frame?.ExecuteJavaScript(code, string.Empty, 1);
		}

		public void ExecuteJavaScript(string code, string scriptUrl)
		{
			Browser?.GetMainFrame().ExecuteJavaScript(code, scriptUrl, 1);
		}

		/// <summary>Defines the page function name(element), which sends FunctionCallback: name, the element's attributes, its rectangle, its href.</summary>
		public void RegisterFunctionCallback(string name, params string[] attributes)
		{
			var quoted = Quote(name);
			ExecuteJavaScript("window[" + quoted + "] = function(e) { e = e || {}; var r = e.getBoundingClientRect ? e.getBoundingClientRect() : {}; "
				+ CefWebBrowserExApp.SendFunction + "('FunctionCallback', [" + quoted + string.Concat(attributes.Select(a => ", e[" + Quote(a) + "]"))
				+ ", { left: r.left || 0, top: r.top || 0, right: r.right || 0, bottom: r.bottom || 0 }, typeof e.href == 'string' ? e.href : '']); };");
		}

		public void Load(string url)
		{
			if (Browser == null)
				StartUrl = url;
			else
				Browser.GetMainFrame().LoadUrl(url);
		}

		/// <summary>Puts a style element with this id in the head, replacing the one already there.</summary>
		public void InsertStyle(string css, string id)
		{
			ExecuteJavaScript("(function() { var s = document.getElementById(" + Quote(id) + "); if (!s) { s = document.createElement('style'); s.id = "
				+ Quote(id) + "; (document.head || document.documentElement).appendChild(s); } s.textContent = " + Quote(css) + "; })();");
		}

		public void SetInnerHtml(string html)
		{
			ExecuteJavaScript("document.body.innerHTML = " + Quote(html) + ";");
			OnDocumentChange(new DocumentChangeEventArgs(DocumentChangeType.Replaced, Browser?.GetMainFrame()));
		}

		public void SetSelectedText(string text)
		{
			ExecCommand("insertText", text);
		}

		public void SetSelectedHtml(string html)
		{
			ExecCommand("insertHTML", html);
		}

		private void ExecCommand(string command, string value)
		{
			// Without a selection (as after SetCaretOnStart) the caret goes to the start of the body.
			ExecuteJavaScript("if (!getSelection().rangeCount) getSelection().collapse(document.body, 0); document.execCommand('" + command + "', false, " + Quote(value) + ");");
			OnDocumentChange(new DocumentChangeEventArgs(DocumentChangeType.Edited, Browser?.GetMainFrame()));
		}

		public void GetSelectedText(HtmlCallback callback)
		{
			EvaluateJavaScript(SelectionText, message => callback(message.Arguments.GetString(0)));
		}

		public void GetSelectedHtmlAndText(Action<string, string> callback)
		{
			EvaluateJavaScript(new[] { SelectionDiv + ".innerHTML", SelectionText },
				message => callback(message.Arguments.GetString(0), message.Arguments.GetString(1)));
		}

		/// <summary>The body's HTML without the custom cleanup elements; the page stays as it is.</summary>
		public void GetCleanedInnerHtml(HtmlCallback callback, HtmlCleanType cleanType)
		{
			GetCleanedHtml("document.body.cloneNode(true)", callback);
		}

		public void GetCleanedSelectedHtml(HtmlCallback callback, HtmlCleanType cleanType)
		{
			GetCleanedHtml(SelectionDiv, callback);
		}

		private void GetCleanedHtml(string root, HtmlCallback callback)
		{
			EvaluateJavaScript("(function(r, ids, css, cls) { var all = r.querySelectorAll('*'); for (var i = 0; i < all.length; i++) { var e = all[i]; "
				+ "if (ids.indexOf(e.id) >= 0 || (e.tagName == 'STYLE' && css.indexOf(e.id) >= 0) || cls.some(function(c) { return e.classList.contains(c); })) e.remove(); } "
				+ "return r.innerHTML; })(" + root + ", " + QuoteAll(CustomCleanupIds) + ", " + QuoteAll(CustomCleanupCssIds) + ", " + QuoteAll(CustomCleanupClassNames) + ")",
				message => callback(message.Arguments.GetString(0)));
		}

		/// <summary>Puts the selected HTML and text on the clipboard.</summary>
		public void Copy()
		{
			GetSelectedHtmlAndText((html, text) =>
			{
				try
				{
					if (!string.IsNullOrEmpty(html))
						ClipboardHelper.CopyToClipboard(html, text);
				}
				catch (ExternalException)
				{
				}
			});
		}

		/// <summary>A CSS color: rgb(), rgba(), #rrggbb or a name; empty, transparent or unknown give Color.Empty.</summary>
		public static Color GetColorFromString(string color)
		{
			color = (color ?? string.Empty).Trim();
			if (color.Length == 0 || color.Equals("transparent", StringComparison.OrdinalIgnoreCase))
				return Color.Empty;
			var match = Regex.Match(color, @"^rgba?\((.*)\)$", RegexOptions.IgnoreCase);
			try
			{
				if (!match.Success)
					return ColorTranslator.FromHtml(color);
				var parts = match.Groups[1].Value.Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
				var alpha = parts.Length > 3 ? (int)Math.Round(parts[3] * 255) : 255;
				return alpha == 0 ? Color.Empty : Color.FromArgb(alpha, (int)parts[0], (int)parts[1], (int)parts[2]);
			}
			catch (Exception)
			{
				return Color.Empty;
			}
		}

		/// <summary>Runs of spaces keep one space and turn the others into &amp;nbsp; so that HTML keeps them.</summary>
		public static string ReplaceMultipleSpaces(string html)
		{
			return string.IsNullOrEmpty(html) ? html : Regex.Replace(html, "  +", m => " " + new StringBuilder().Insert(0, "&nbsp;", m.Length - 1));
		}

		/// <summary>A JavaScript string literal of the value.</summary>
		private static string Quote(string s)
		{
			return "\"" + JsUtils.JavaScriptStringEncode(s) + "\"";
		}

		private static string QuoteAll(IEnumerable<string> values)
		{
			return "[" + string.Join(", ", values.Select(Quote)) + "]";
		}

		/// <summary>The browser client that hands the messages from the page to HandleProcessMessage.</summary>
		public class WebClient : CefWebClient
		{
			private readonly CefWebBrowserEx owner;

			public WebClient(CefWebBrowserEx owner) : base(owner)
			{
				this.owner = owner;
			}

			protected override bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
			{
				return owner.HandleProcessMessage(frame, message);
			}
		}
	}
}
