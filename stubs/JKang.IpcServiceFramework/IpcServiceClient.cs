// Stand-in for JKang.IpcServiceFramework (not served by any registry): a call travels over a named pipe as the
// method's name and its arguments, and the value comes back; only the members that the project calls.
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace JKang.IpcServiceFramework
{
	public class IpcRequest
	{
		public string MethodName { get; set; }
		public object[] Parameters { get; set; }
	}

	public class IpcResponse
	{
		public bool Succeed { get; set; }
		public object Data { get; set; }
		public string Failure { get; set; }
	}

	public interface IIpcMessageSerializer
	{
		byte[] SerializeRequest(IpcRequest request);
		IpcRequest DeserializeRequest(byte[] binary);
		byte[] SerializeResponse(IpcResponse response);
		IpcResponse DeserializeResponse(byte[] binary);
	}

	public interface IValueConverter
	{
		bool TryConvert(object origValue, Type destType, out object destValue);
	}

	public abstract class IpcServiceClient<TInterface> where TInterface : class
	{
		private readonly IIpcMessageSerializer serializer;
		private readonly IValueConverter converter;
		private Stream stream;

		protected IpcServiceClient(IIpcMessageSerializer serializer, IValueConverter converter)
		{
			this.serializer = serializer;
			this.converter = converter;
		}

		/// <summary>
		/// Opens the connection to the server; throws TimeoutException when nobody listens within a second.
		/// </summary>
		public void ConnectToServer()
		{
			if (stream == null)
				stream = ConnectToServer(1000);
		}

		protected abstract Stream ConnectToServer(int timeoutMilliseconds);

		public TResult Invoke<TResult>(Expression<Func<TInterface, TResult>> exp)
		{
			object value;
			var data = Send(exp.Body);
			if (data == null)
				return default(TResult);
			if (!converter.TryConvert(data, typeof(TResult), out value))
				throw new InvalidOperationException("Unable to convert the returned value to " + typeof(TResult));
			return (TResult)value;
		}

		public void Invoke(Expression<Action<TInterface>> exp)
		{
			Send(exp.Body);
		}

		private object Send(Expression body)
		{
			var call = body as MethodCallExpression ?? throw new ArgumentException("Only method calls can be invoked.");
			var request = new IpcRequest
			{
				MethodName = call.Method.Name,
				Parameters = call.Arguments.Select(a => Expression.Lambda(a).Compile().DynamicInvoke()).ToArray()
			};
			ConnectToServer();
			lock (stream)
			{
				PipeMessage.Write(stream, serializer.SerializeRequest(request));
				var response = serializer.DeserializeResponse(PipeMessage.Read(stream) ?? throw new IOException("The server closed the connection."));
				if (!response.Succeed)
					throw new InvalidOperationException(response.Failure);
				return response.Data;
			}
		}
	}

	internal static class PipeMessage
	{
		public static void Write(Stream stream, byte[] data)
		{
			stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
			stream.Write(data, 0, data.Length);
			stream.Flush();
		}

		/// <summary>
		/// Reads one length-prefixed message; null when the other side has closed the pipe.
		/// </summary>
		public static byte[] Read(Stream stream)
		{
			var length = ReadExactly(stream, 4);
			return length == null ? null : ReadExactly(stream, BitConverter.ToInt32(length, 0));
		}

		private static byte[] ReadExactly(Stream stream, int count)
		{
			var buffer = new byte[count];
			for (int read = 0, n; read < count; read += n)
			{
				n = stream.Read(buffer, read, count - read);
				if (n == 0)
					return null;
			}
			return buffer;
		}
	}
}
