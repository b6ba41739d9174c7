/*
 * Runs on the render side: each new script context is recorded per frame and gets a global send
 * function that forwards page calls to the browser process as process messages. Evaluate requests
 * from the browser carry scripts as string arguments; each script is run in the frame's recorded
 * context, and the results return together in one reply message. Set, ToList and ToDictionary turn
 * V8 values recursively into CEF list and dictionary values for both paths.
 */
using System.Collections.Generic;
using Xilium.CefGlue;

namespace MailClient.Common.UI.Controls.CefWebBrowserEx
{
	/// <summary>The render-side app: installs the native send function in each page and answers evaluate requests.</summary>
	public class CefWebBrowserExApp : CefApp
	{
		/// <summary>
		/// Any suffix after the request prefix is copied after the reply prefix, so
		/// 'CefWebBrowserEx.Evaluate:7' is answered as 'CefWebBrowserEx.EvaluateReply:7'.
		/// </summary>
		internal const string SendFunction = "cefSendMessage", EvaluateRequest = "CefWebBrowserEx.Evaluate:", EvaluateReply = "CefWebBrowserEx.EvaluateReply:";

		private readonly RenderHandler renderHandler = new RenderHandler();

		protected override CefRenderProcessHandler GetRenderProcessHandler()
		{
			return renderHandler;
		}

		private sealed class RenderHandler : CefRenderProcessHandler
		{
			/// <summary>
			/// Holds the most recent context created for each frame; entries are overwritten, never
			/// removed.
			/// </summary>
			private readonly Dictionary<CefFrame, CefV8Context> contexts = new Dictionary<CefFrame, CefV8Context>();

			protected override void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
			{
				contexts[frame] = context;
				// The property is read-only, not enumerable and not deletable, so page script can
				// neither replace nor remove the send function.
				context.GetGlobal().SetValue(SendFunction, CefV8Value.CreateFunction(SendFunction, new SendHandler(frame)),
					CefV8PropertyAttribute.ReadOnly | CefV8PropertyAttribute.DontEnum | CefV8PropertyAttribute.DontDelete);
			}

			protected override bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
			{
				if (!message.Name.StartsWith(EvaluateRequest))
					return false;

				contexts.TryGetValue(frame, out var context);
				var reply = CefProcessMessage.Create(EvaluateReply + message.Name.Substring(EvaluateRequest.Length));
				var scripts = message.Arguments;
				for (int i = 0; i < scripts.Count; i++)
				{
					CefV8Value value = null;
					// A frame with no recorded context, or a script that fails to evaluate, yields
					// null in that slot, so the reply keeps one argument per script, in order.
					if (context != null && !context.TryEval(scripts.GetString(i), string.Empty, 1, out value, out _))
						value = null;
					Set(reply.Arguments, i, value);
				}
				frame.SendProcessMessage(CefProcessId.Browser, reply);
				return true;
			}
		}

		/// <summary>Page script calls cefSendMessage(name, [values]): the values reach the browser as a process message of that name.</summary>
		private sealed class SendHandler : CefV8Handler
		{
			private readonly CefFrame frame;

			public SendHandler(CefFrame frame)
			{
				this.frame = frame;
			}

			protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
			{
				returnValue = null;
				// A missing or non-string first argument becomes a JS exception; returning true
				// still marks the call as handled.
				exception = arguments.Length > 0 && arguments[0].IsString ? null : "A message name is expected";
				if (exception != null)
					return true;

				var message = CefProcessMessage.Create(arguments[0].GetStringValue());
				if (arguments.Length > 1 && arguments[1].IsArray)
				{
					for (int i = 0; i < arguments[1].GetArrayLength(); i++)
						Set(message.Arguments, i, arguments[1].GetValue(i));
				}
				frame.SendProcessMessage(CefProcessId.Browser, message);
				return true;
			}
		}

		// Stores the value as list[i], or as dictionary[key] when the list is null.
		private static void Set(CefListValue l, int i, CefV8Value v, CefDictionaryValue d = null, string key = null)
		{
			// Null, undefined and functions all become null, and any other non-primitive becomes a
			// dictionary. The list call yields a bool? that is null only when l is null, so the
			// dictionary call runs only then.
			if (v == null || v.IsNull || v.IsUndefined || v.IsFunction) _ = l?.SetNull(i) ?? d.SetNull(key);
			else if (v.IsBool) _ = l?.SetBool(i, v.GetBoolValue()) ?? d.SetBool(key, v.GetBoolValue());
			else if (v.IsInt) _ = l?.SetInt(i, v.GetIntValue()) ?? d.SetInt(key, v.GetIntValue());
			else if (v.IsDouble) _ = l?.SetDouble(i, v.GetDoubleValue()) ?? d.SetDouble(key, v.GetDoubleValue());
			else if (v.IsString) _ = l?.SetString(i, v.GetStringValue()) ?? d.SetString(key, v.GetStringValue());
			else if (v.IsArray) _ = l?.SetList(i, ToList(v)) ?? d.SetList(key, ToList(v));
			else _ = l?.SetDictionary(i, ToDictionary(v)) ?? d.SetDictionary(key, ToDictionary(v));
		}

		private static CefListValue ToList(CefV8Value array)
		{
			var list = CefListValue.Create();
			for (int i = 0; i < array.GetArrayLength(); i++)
				Set(list, i, array.GetValue(i));
			return list;
		}

		private static CefDictionaryValue ToDictionary(CefV8Value obj)
		{
			var dictionary = CefDictionaryValue.Create();
			if (obj.GetKeys(out var keys))
			{
				foreach (var key in keys)
					Set(null, 0, obj.GetValue(key), dictionary, key);
			}
			return dictionary;
		}
	}
}
