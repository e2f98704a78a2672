/*
 * Declares the Win32 functions of user32 and dwmapi that the window needs, for message
 * registration and posting, DPI awareness, maximized state, foreground activation and DWM frame
 * attributes. The two structs are laid out sequentially, so they can be passed by reference
 * straight to these calls.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The user32 and dwmapi functions that the window calls, in their Win32 form.
/// </summary>
internal static class Native {
  /// <summary>
  /// The field order follows Win32 MARGINS (left, right, top, bottom), which differs from RECT
  /// below.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] internal struct Margins { internal int Left, Right, Top, Bottom; }
  [StructLayout(LayoutKind.Sequential)] internal struct Rect { internal int Left, Top, Right, Bottom; }
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern uint RegisterWindowMessage(string name);
  [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();
  [DllImport("user32.dll")] internal static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
  [DllImport("user32.dll")] internal static extern bool IsZoomed(IntPtr window);
  [DllImport("user32.dll")] internal static extern uint GetDpiForWindow(IntPtr window);
  [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr window);
  /// <summary>
  /// Returns an HRESULT, where 0 is success; size is the byte size of value, so 4 for an int.
  /// </summary>
  [DllImport("dwmapi.dll")] internal static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
  [DllImport("dwmapi.dll")] internal static extern int DwmExtendFrameIntoClientArea(IntPtr window, ref Margins margins);
}
