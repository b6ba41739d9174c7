// Stand-in for CefGlue: starts headless Chromium and talks to it over one DevTools WebSocket; one thread stands for the renderer.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xilium.CefGlue
{
	public enum CefProcessId { Browser, Renderer }

	public sealed class CefMainArgs
	{
		public CefMainArgs(string[] args) { }
	}

	public sealed class CefSettings { }

	public abstract class CefApp
	{
		protected virtual CefRenderProcessHandler GetRenderProcessHandler() => null;
		internal CefRenderProcessHandler RenderHandler => GetRenderProcessHandler();
	}

	public abstract class CefRenderProcessHandler
	{
		protected virtual void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context) { }
		protected virtual bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message) => false;
		internal void ContextCreated(CefV8Context context) => OnContextCreated(context.Browser, context.GetFrame(), context);
		internal void MessageReceived(CefFrame frame, CefProcessMessage message) => OnProcessMessageReceived(frame.Browser, frame, CefProcessId.Browser, message);
	}

	public static class CefRuntime
	{
		private static Process chromium;
		private static string profile;
		private static ClientWebSocket socket;
		private static int lastId;
		private static readonly object sendLock = new object();
		private static readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> replies = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
		internal static readonly ConcurrentDictionary<string, Action<string, JObject>> Sessions = new ConcurrentDictionary<string, Action<string, JObject>>();
		private static BlockingCollection<Action> renderQueue;
		internal static CefRenderProcessHandler RenderHandler;
		internal static bool IsInitialized => socket != null;

		public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo)
		{
			// The args, settings and windowsSandboxInfo arguments are ignored here, whereas CEF
			// applies them.
			RenderHandler = application?.RenderHandler;
			profile = Path.Combine(Path.GetTempPath(), "cef-" + Guid.NewGuid().ToString("N"));
			var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("CHROMIUM_PATH") ?? "chromium", "--headless --no-sandbox --disable-gpu --no-first-run "
				+ "--disable-background-networking --disable-component-update --disable-sync --remote-debugging-address=127.0.0.1 --remote-debugging-port=0 "
				+ "--user-data-dir=\"" + profile + "\" about:blank") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
			var url = new TaskCompletionSource<string>();
			chromium = new Process { StartInfo = info };
			chromium.ErrorDataReceived += (s, e) =>
			{
				if (e.Data?.StartsWith("DevTools listening on ") == true)
					url.TrySetResult(e.Data.Substring(22).Trim());
			};
			chromium.Start();
			chromium.BeginErrorReadLine();
			chromium.BeginOutputReadLine();
			if (!url.Task.Wait(30000))
				throw new InvalidOperationException("Chromium did not start");
			socket = new ClientWebSocket();
			socket.Options.KeepAliveInterval = TimeSpan.Zero;
			socket.ConnectAsync(new Uri(url.Task.Result), CancellationToken.None).Wait();
			new Thread(Receive) { IsBackground = true, Name = "DevTools" }.Start();
			// Render-process callbacks run in order on this one thread of the host process,
			// whereas CEF calls them in separate renderer processes.
			renderQueue = new BlockingCollection<Action>();
			new Thread(() =>
			{
				foreach (var action in renderQueue.GetConsumingEnumerable())
					Try(action);
			}) { IsBackground = true, Name = "Renderer" }.Start();
		}

		public static void Shutdown()
		{
			renderQueue.CompleteAdding();
			Try(() => Send("Browser.close", null, null).Wait(3000));
			Try(() => chromium.WaitForExit(5000));
			Try(() => chromium.Kill());
			Try(() => socket.Dispose());
			socket = null;
			Try(() => Directory.Delete(profile, true));
		}

		internal static void Try(Action action)
		{
			try
			{
				action();
			}
			catch (Exception)
			{
			}
		}

		internal static void Render(Action action) => Try(() => renderQueue.Add(action));

		internal static Task<JObject> Send(string method, object parameters, string session)
		{
			var id = Interlocked.Increment(ref lastId);
			var reply = replies[id] = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
			var message = new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters == null ? new JObject() : JObject.FromObject(parameters) };
			if (session != null)
				message["sessionId"] = session;
			var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
			lock (sendLock)
				socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
			return reply.Task;
		}

		internal static JToken Parse(string json)
		{
			using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
				return JToken.ReadFrom(reader);
		}

		private static void Receive()
		{
			var buffer = new byte[1 << 16];
			var data = new MemoryStream();
			var socket = CefRuntime.socket;
			while (socket.State == WebSocketState.Open)
			{
				WebSocketReceiveResult result = null;
				Try(() => result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result);
				if (result == null || result.MessageType == WebSocketMessageType.Close)
					break;
				data.Write(buffer, 0, result.Count);
				if (!result.EndOfMessage)
					continue;
				var message = (JObject)Parse(Encoding.UTF8.GetString(data.GetBuffer(), 0, (int)data.Length));
				data.SetLength(0);
				if (message["id"] != null && replies.TryRemove((int)message["id"], out var reply))
					reply.SetResult(message);
				else if (Sessions.TryGetValue((string)message["sessionId"] ?? "", out var handler))
					Try(() => handler((string)message["method"], (JObject)message["params"]));
			}
		}
	}
}
