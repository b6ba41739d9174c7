// Stand-in for JKang.IpcServiceFramework's named-pipe client and host.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;

namespace JKang.IpcServiceFramework.NamedPipe
{
	public class NamedPipeIpcServiceClient<TInterface> : IpcServiceClient<TInterface> where TInterface : class
	{
		private readonly string pipeName;

		public NamedPipeIpcServiceClient(IIpcMessageSerializer serializer, IValueConverter converter, string pipeName)
			: base(serializer, converter)
		{
			this.pipeName = PlatformPipeName.Of(pipeName);
		}

		protected override Stream ConnectToServer(int timeoutMilliseconds)
		{
			var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
			try
			{
				pipe.Connect(timeoutMilliseconds);
				return pipe;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// Under Mono a missing pipe fails at once instead of waiting.
				pipe.Dispose();
				throw new TimeoutException(ex.Message, ex);
			}
			catch
			{
				pipe.Dispose();
				throw;
			}
		}
	}

	internal static class PlatformPipeName
	{
		/// <summary>
		/// Windows takes a path's separators in a pipe's name; elsewhere the name must be a file name, so they are replaced.
		/// </summary>
		public static string Of(string pipeName)
		{
			return Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeName : pipeName.Replace(Path.DirectorySeparatorChar, '_');
		}
	}

	/// <summary>
	/// Serves an implementation of TInterface on a named pipe: each request calls the named method on the
	/// service object and sends its value back.
	/// </summary>
	public class NamedPipeIpcServiceHost<TInterface> : IDisposable where TInterface : class
	{
		private readonly string pipeName;
		private readonly TInterface service;
		private readonly IIpcMessageSerializer serializer;
		private readonly IValueConverter converter;
		private volatile bool stopped;

		public NamedPipeIpcServiceHost(string pipeName, TInterface service, IIpcMessageSerializer serializer, IValueConverter converter)
		{
			this.pipeName = PlatformPipeName.Of(pipeName);
			this.service = service;
			this.serializer = serializer;
			this.converter = converter;
		}

		public void Start()
		{
			new Thread(Listen) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			stopped = true;
			// Wakes the listener that waits for a connection.
			using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
			{
				try { pipe.Connect(500); } catch (Exception) { }
			}
		}

		private void Listen()
		{
			while (!stopped)
			{
				var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
				pipe.WaitForConnection();
				if (stopped)
				{
					pipe.Dispose();
					break;
				}
				new Thread(() => Serve(pipe)) { IsBackground = true }.Start();
			}
		}

		private void Serve(NamedPipeServerStream pipe)
		{
			using (pipe)
			{
				try
				{
					byte[] message;
					while ((message = PipeMessage.Read(pipe)) != null)
						PipeMessage.Write(pipe, serializer.SerializeResponse(Call(serializer.DeserializeRequest(message))));
				}
				catch (IOException)
				{
					// the client went away
				}
			}
		}

		private IpcResponse Call(IpcRequest request)
		{
			var parameters = request.Parameters ?? new object[0];
			var method = typeof(TInterface).GetMethods().FirstOrDefault(m => m.Name == request.MethodName && m.GetParameters().Length == parameters.Length);
			if (method == null)
				return new IpcResponse { Failure = "Method not found: " + request.MethodName };
			var types = method.GetParameters();
			for (int i = 0; i < parameters.Length; i++)
			{
				if (!converter.TryConvert(parameters[i], types[i].ParameterType, out parameters[i]))
					return new IpcResponse { Failure = "Cannot convert parameter " + types[i].Name };
			}
			try
			{
				return new IpcResponse { Succeed = true, Data = method.Invoke(service, parameters) };
			}
			catch (System.Reflection.TargetInvocationException ex)
			{
				return new IpcResponse { Failure = ex.InnerException.Message };
			}
		}
	}
}
