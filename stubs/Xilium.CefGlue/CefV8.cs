// Stand-in for CefGlue: V8 contexts and values of the page in headless Chromium (Runtime.evaluate, Runtime.addBinding).
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Xilium.CefGlue
{
	[Flags]
	public enum CefV8PropertyAttribute { None = 0, ReadOnly = 1, DontEnum = 2, DontDelete = 4 }

	public sealed class CefV8Exception
	{
		internal CefV8Exception(string message) => Message = message;
		public string Message { get; }
	}

	public abstract class CefV8Handler
	{
		protected abstract bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception);
		/// <summary>
		/// The returnValue and exception are dropped, so the page's call gets neither, unlike CEF,
		/// which returns or throws them.
		/// </summary>
		internal void Call(string name, CefV8Value obj, CefV8Value[] arguments) => Execute(name, obj, arguments, out _, out _);
	}

	public sealed class CefV8Context
	{
		internal readonly CefBrowser Browser;
		internal readonly int Id;

		internal CefV8Context(CefBrowser browser, int id)
		{
			Browser = browser;
			Id = id;
		}

		public CefBrowser GetBrowser() => Browser;
		public CefFrame GetFrame() => Browser.GetMainFrame();
		public CefV8Value GetGlobal() => new CefV8Value(null) { Context = this };

		/// <summary>
		/// startLine is ignored, and results come back as JSON copies rather than as live V8
		/// objects as in CEF.
		/// </summary>
		public bool TryEval(string code, string scriptUrl, int startLine, out CefV8Value returnValue, out CefV8Exception exception)
		{
			var r = Browser.Call("Runtime.evaluate", new { expression = CefFrame.WithUrl(code, scriptUrl), contextId = Id, returnByValue = true }).Result;
			var e = r["error"]?["message"] ?? r["result"]["exceptionDetails"]?["exception"]?["description"] ?? r["result"]["exceptionDetails"]?["text"];
			var v = r["result"]?["result"];
			returnValue = e == null ? new CefV8Value(v["value"] ?? (v["type"].ToString() == "undefined" ? JValue.CreateUndefined() : JValue.CreateNull())) : null;
			exception = e == null ? null : new CefV8Exception(e.ToString().Split('\n')[0]);
			return e == null;
		}
	}

	public sealed class CefV8Value
	{
		private readonly JToken token;
		private string functionName;
		private CefV8Handler handler;
		internal CefV8Context Context;

		internal CefV8Value(JToken token) => this.token = token;

		public static CefV8Value CreateFunction(string name, CefV8Handler handler) => new CefV8Value(null) { functionName = name, handler = handler };

		private JTokenType Type => token?.Type ?? JTokenType.None;
		public bool IsUndefined => Type == JTokenType.Undefined;
		public bool IsNull => Type == JTokenType.Null;
		public bool IsBool => Type == JTokenType.Boolean;
		public bool IsInt => Type == JTokenType.Integer && (double)token >= int.MinValue && (double)token <= int.MaxValue;
		public bool IsDouble => Type == JTokenType.Integer || Type == JTokenType.Float;
		public bool IsString => Type == JTokenType.String;
		public bool IsArray => Type == JTokenType.Array;
		public bool IsObject => IsArray || IsFunction || Context != null || Type == JTokenType.Object;
		public bool IsFunction => handler != null;
		public bool GetBoolValue() => IsBool && (bool)token;
		public int GetIntValue() => IsInt ? (int)token : 0;
		public double GetDoubleValue() => IsDouble ? (double)token : 0;
		public string GetStringValue() => IsString ? (string)token : null;
		public int GetArrayLength() => IsArray ? token.Count() : 0;
		public CefV8Value GetValue(int index) => new CefV8Value(IsArray && index >= 0 && index < token.Count() ? token[index] : JValue.CreateUndefined());
		public CefV8Value GetValue(string key) => new CefV8Value((token as JObject)?[key] ?? JValue.CreateUndefined());

		public bool GetKeys(out string[] keys)
		{
			keys = (token as JObject)?.Properties().Select(p => p.Name).ToArray() ?? new string[0];
			return true;
		}

		public bool SetValue(string key, CefV8Value value, CefV8PropertyAttribute attribute)
		{
			// Only a function set on the global object takes effect here; CEF sets any value on
			// any object.
			if (Context == null || value.handler == null)
				return false;
			Context.Browser.Bind(Context, key, value.functionName, value.handler, this, attribute);
			return true;
		}
	}
}
