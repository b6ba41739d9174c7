// Stand-in for CefGlue: a browser is one page (target) of headless Chromium with its only (main) frame.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xilium.CefGlue.WindowsForms;

namespace Xilium.CefGlue
{
	public sealed class CefBrowser
	{
		internal readonly CefWebBrowser Control;
		internal readonly CefWebClient Client;
		internal readonly string TargetId, SessionId;
		private readonly CefFrame frame;
		private readonly ConcurrentDictionary<string, Action<CefV8Value[]>> bindings = new ConcurrentDictionary<string, Action<CefV8Value[]>>();

		internal CefBrowser(CefWebBrowser control, CefWebClient client, string targetId, string sessionId)
		{
			Control = control;
			Client = client;
			TargetId = targetId;
			SessionId = sessionId;
			frame = new CefFrame(this);
		}

		public CefFrame GetMainFrame() => frame;

		internal Task<JObject> Call(string method, object parameters = null) => CefRuntime.Send(method, parameters, SessionId);

		internal void Bind(CefV8Context context, string key, string name, CefV8Handler handler, CefV8Value global, CefV8PropertyAttribute attribute)
		{
			var binding = "cefBinding" + Guid.NewGuid().ToString("N");
			bindings[binding] = arguments => handler.Call(name, global, arguments);
			Call("Runtime.addBinding", new { name = binding }).Wait();
			Call("Runtime.evaluate", new { contextId = context.Id, expression = string.Format("Object.defineProperty(window, {0}, {{ value: function() {{ {1}(JSON.stringify("
				+ "Array.prototype.slice.call(arguments))); }}, writable: {2}, enumerable: {3}, configurable: {4} }})", JsonConvert.ToString(key), binding,
				Js(attribute, CefV8PropertyAttribute.ReadOnly), Js(attribute, CefV8PropertyAttribute.DontEnum), Js(attribute, CefV8PropertyAttribute.DontDelete)) }).Wait();
		}

		private static string Js(CefV8PropertyAttribute attribute, CefV8PropertyAttribute flag) => (attribute & flag) == 0 ? "true" : "false";

		internal void OnEvent(string method, JObject parameters)
		{
			var context = parameters["context"];
			if (method == "Runtime.executionContextCreated" && (bool)context["auxData"]["isDefault"] && (string)context["auxData"]["frameId"] == TargetId)
				CefRuntime.Render(() => CefRuntime.RenderHandler?.ContextCreated(new CefV8Context(this, (int)context["id"])));
			else if (method == "Runtime.bindingCalled" && bindings.TryGetValue((string)parameters["name"], out var binding))
				CefRuntime.Render(() => binding(CefRuntime.Parse((string)parameters["payload"]).Select(t => new CefV8Value(t)).ToArray()));
			else
				Control.OnEvent(this, method, parameters);
		}
	}

	public sealed class CefFrame
	{
		internal CefFrame(CefBrowser browser) => Browser = browser;

		/// <summary>
		/// This stub fixes IsMain at true because a browser here has only one frame; CefGlue
		/// reports whether the frame really is the main one.
		/// </summary>
		public bool IsMain => true;
		public CefBrowser Browser { get; }

		internal static string WithUrl(string code, string url) => string.IsNullOrEmpty(url) ? code : code + "\n//# sourceURL=" + url;

		/// <summary>
		/// The line argument is ignored in this stub, and url only becomes a sourceURL comment;
		/// CefGlue passes the start line to the script engine.
		/// </summary>
		public void ExecuteJavaScript(string code, string url, int line) => CefRuntime.Render(() => Browser.Call("Runtime.evaluate", new { expression = WithUrl(code, url) }));

		public void LoadUrl(string url) => Browser.Call("Page.navigate", new { url });

		public void SendProcessMessage(CefProcessId target, CefProcessMessage message)
		{
			if (target == CefProcessId.Renderer)
				CefRuntime.Render(() => CefRuntime.RenderHandler?.MessageReceived(this, message));
			else
				Browser.Control.Ui(() => Browser.Client.OnProcessMessageReceived(Browser, this, CefProcessId.Renderer, message));
		}

		private void Command(string name, string value = null) => ExecuteJavaScript("document.execCommand('" + name + "', false, " + JsonConvert.ToString(value) + ")", null, 0);

		/// <summary>
		/// Unlike CefGlue's native paste, this stub reads the clipboard itself and inserts its HTML
		/// fragment, or else its text, with execCommand.
		/// </summary>
		public void Paste()
		{
			var html = Clipboard.GetData(DataFormats.Html) as string;
			var match = Regex.Match(html ?? "", @"StartFragment:(\d+)\s+EndFragment:(\d+)");
			if (match.Success)
			{
				var bytes = Encoding.UTF8.GetBytes(html);
				int start = int.Parse(match.Groups[1].Value), end = int.Parse(match.Groups[2].Value);
				html = start <= end && end <= bytes.Length ? Encoding.UTF8.GetString(bytes, start, end - start) : null;
			}
			if (!string.IsNullOrEmpty(html))
				Command("insertHTML", html);
			else if (Clipboard.ContainsText())
				Command("insertText", Clipboard.GetText());
		}

		public void Undo() => Command("undo");
		public void Redo() => Command("redo");
		public void SelectAll() => Command("selectAll");
	}
}
