// Stand-in for JKang.IpcServiceFramework's default JSON serializer and value converter.
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JKang.IpcServiceFramework.Services
{
	public class DefaultIpcMessageSerializer : IIpcMessageSerializer
	{
		public byte[] SerializeRequest(IpcRequest request) => Serialize(request);
		public IpcRequest DeserializeRequest(byte[] binary) => Deserialize<IpcRequest>(binary);
		public byte[] SerializeResponse(IpcResponse response) => Serialize(response);
		public IpcResponse DeserializeResponse(byte[] binary) => Deserialize<IpcResponse>(binary);

		private static byte[] Serialize(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
		private static T Deserialize<T>(byte[] binary) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(binary));
	}

	public class DefaultValueConverter : IValueConverter
	{
		public bool TryConvert(object origValue, Type destType, out object destValue)
		{
			try
			{
				destValue = origValue == null ? null : JToken.FromObject(origValue).ToObject(destType);
				return true;
			}
			catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is FormatException || ex is InvalidCastException)
			{
				destValue = null;
				return false;
			}
		}
	}
}
