// Stand-in for CefGlue: process messages, list and dictionary values held in memory, read with CEF's getter rules.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xilium.CefGlue
{
	public enum CefValueType { Invalid, Null, Bool, Int, Double, String, Binary, Dictionary, List }

	internal static class CefValue
	{
		internal static readonly object Missing = new object();

		internal static CefValueType Type(object v) => v == Missing ? CefValueType.Invalid : v == null ? CefValueType.Null : v is bool ? CefValueType.Bool
			: v is int ? CefValueType.Int : v is double ? CefValueType.Double : v is string ? CefValueType.String : v is CefListValue ? CefValueType.List : CefValueType.Dictionary;

		internal static bool Bool(object v) => v is bool b && b;

		internal static int Int(object v) => v is int i ? i : v is double d && d == Math.Floor(d) && Math.Abs(d) <= int.MaxValue ? (int)d : 0;

		internal static double Double(object v) => v is int i ? i : v is double d ? d : 0;
	}

	public sealed class CefListValue : IDisposable
	{
		private readonly List<object> items = new List<object>();

		public static CefListValue Create() => new CefListValue();
		public int Count => items.Count;
		private object At(int i) => i >= 0 && i < items.Count ? items[i] : CefValue.Missing;
		public CefValueType GetValueType(int index) => CefValue.Type(At(index));
		public bool GetBool(int index) => CefValue.Bool(At(index));
		public int GetInt(int index) => CefValue.Int(At(index));
		public double GetDouble(int index) => CefValue.Double(At(index));
		public string GetString(int index) => At(index) as string;
		public CefListValue GetList(int index) => At(index) as CefListValue;
		public CefDictionaryValue GetDictionary(int index) => At(index) as CefDictionaryValue;

		private bool Set(int i, object v)
		{
			while (items.Count <= i)
				items.Add(null);
			items[i] = v;
			return true;
		}

		public bool SetNull(int index) => Set(index, null);
		public bool SetBool(int index, bool value) => Set(index, value);
		public bool SetInt(int index, int value) => Set(index, value);
		public bool SetDouble(int index, double value) => Set(index, value);
		public bool SetString(int index, string value) => Set(index, value);
		/// <summary>
		/// The list is stored by reference, so later changes through the caller's reference still
		/// show; CEF takes ownership and invalidates that reference, or copies the value if
		/// something else already owns it. The same holds for SetDictionary, here and in
		/// CefDictionaryValue.
		/// </summary>
		public bool SetList(int index, CefListValue value) => Set(index, value);
		public bool SetDictionary(int index, CefDictionaryValue value) => Set(index, value);
		public void Dispose() { }
	}

	public sealed class CefDictionaryValue : IDisposable
	{
		private readonly Dictionary<string, object> items = new Dictionary<string, object>();

		public static CefDictionaryValue Create() => new CefDictionaryValue();
		public int Count => items.Count;
		public bool HasKey(string key) => items.ContainsKey(key);
		public string[] GetKeys() => items.Keys.ToArray();
		private object At(string key) => items.TryGetValue(key, out var v) ? v : CefValue.Missing;
		public CefValueType GetValueType(string key) => CefValue.Type(At(key));
		public bool GetBool(string key) => CefValue.Bool(At(key));
		public int GetInt(string key) => CefValue.Int(At(key));
		public double GetDouble(string key) => CefValue.Double(At(key));
		public string GetString(string key) => At(key) as string;
		public CefListValue GetList(string key) => At(key) as CefListValue;
		public CefDictionaryValue GetDictionary(string key) => At(key) as CefDictionaryValue;

		private bool Set(string key, object v)
		{
			items[key] = v;
			return true;
		}

		public bool SetNull(string key) => Set(key, null);
		public bool SetBool(string key, bool value) => Set(key, value);
		public bool SetInt(string key, int value) => Set(key, value);
		public bool SetDouble(string key, double value) => Set(key, value);
		public bool SetString(string key, string value) => Set(key, value);
		public bool SetList(string key, CefListValue value) => Set(key, value);
		public bool SetDictionary(string key, CefDictionaryValue value) => Set(key, value);
		public void Dispose() { }
	}

	public sealed class CefProcessMessage : IDisposable
	{
		public static CefProcessMessage Create(string name) => new CefProcessMessage { Name = name };
		public string Name { get; private set; }
		public CefListValue Arguments { get; } = new CefListValue();
		public void Dispose() { }
	}
}
