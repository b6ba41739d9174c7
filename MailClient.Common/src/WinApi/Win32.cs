/*
 * Off Windows, focus is the first focused control found by a depth-first walk of the open forms,
 * and only Shift, Ctrl and Alt can read as pressed; every other key reads as up.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WinApi
{
	/// <summary>user32 on Windows; elsewhere (Mono) key states from Control.ModifierKeys and focus from the focused control.</summary>
	public static class Win32
	{
		static readonly bool native = Environment.OSVersion.Platform == PlatformID.Win32NT;

		[DllImport("user32.dll", EntryPoint = "GetFocus")]
		static extern IntPtr NativeGetFocus();

		[DllImport("user32.dll", EntryPoint = "GetKeyState")]
		static extern short NativeGetKeyState(int vKey);

		[DllImport("user32.dll", EntryPoint = "GetKeyboardState")]
		static extern bool NativeGetKeyboardState(byte[] keys);

		public static IntPtr GetFocus()
		{
			if (native)
				return NativeGetFocus();
			foreach (Form form in Application.OpenForms)
			{
				var focused = Focused(form);
				if (focused != null)
					return focused.Handle;
			}
			return IntPtr.Zero;
		}

		/// <summary>High bit set (negative) while the key is pressed.</summary>
		public static short GetKeyState(int vKey)
		{
			if (native)
				return NativeGetKeyState(vKey);
			// 0x8000 as a short is negative, matching the pressed bit of the native result; the
			// low toggle bit is never set here.
			return IsPressed(vKey, Control.ModifierKeys) ? unchecked((short)0x8000) : (short)0;
		}

		public static bool GetKeyboardState(byte[] keys)
		{
			if (native)
				return NativeGetKeyboardState(keys);
			var modifiers = Control.ModifierKeys;
			for (int i = 0; i < keys.Length; i++)
				keys[i] = IsPressed(i, modifiers) ? (byte)0x80 : (byte)0;
			return true;
		}

		static Control Focused(Control control)
		{
			if (control.Focused)
				return control;
			foreach (Control child in control.Controls)
			{
				var focused = Focused(child);
				if (focused != null)
					return focused;
			}
			return null;
		}

		// a pressed modifier counts as its generic and its left-hand key
		static bool IsPressed(int vKey, Keys modifiers)
		{
			// Right-hand modifier codes such as RShiftKey fall through to false, so on this path
			// only the generic and left-hand codes report a press.
			switch ((Keys)vKey)
			{
				case Keys.ShiftKey:
				case Keys.LShiftKey:
					return (modifiers & Keys.Shift) != 0;
				case Keys.ControlKey:
				case Keys.LControlKey:
					return (modifiers & Keys.Control) != 0;
				case Keys.Menu:
				case Keys.LMenu:
					return (modifiers & Keys.Alt) != 0;
			}
			return false;
		}
	}
}
