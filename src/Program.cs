/*
 * Starts the assistant window after parsing command-line flags and resolving the app and UI
 * folders. A named mutex allows one instance per session, and a second launch broadcasts a message
 * asking the first to come forward, then exits. Any startup exception shows one error dialog.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Program
{
 /// <summary>
 /// RegisterWindowMessage returns the same id in each process that registers this string, so both
 /// instances agree on it.
 /// </summary>
 internal static readonly uint ActivateMessage = Native.RegisterWindowMessage("ShopManagerAi.Activate");
 internal const string Origin = "https://app.shopmanagerai";

 [STAThread]
 static void Main(string[] args)
 {
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  Native.SetProcessDPIAware();
  try
  {
   string root = AppDomain.CurrentDomain.BaseDirectory, ui = null, selfTest = null;
   bool dev = false; Credentials creds = null;
   // An unknown flag, or a value flag given last without its value, throws and so reaches the
   // error dialog.
   for (int i = 0; i < args.Length; i++)
    if (args[i] == "--dev") dev = true;
    else if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
    else if (args[i] == "--ui" && i + 1 < args.Length) ui = args[++i];
    else if (args[i] == "--selftest" && i + 1 < args.Length) selfTest = args[++i];
    else throw new ArgumentException();
   // Self-test is accepted only with --dev.
   if (selfTest != null && !dev) throw new ArgumentException();
   root = Path.GetFullPath(root); ui = Path.GetFullPath(ui ?? Path.Combine(root, "ui"));
   if (dev && selfTest != null) creds = new Credentials
   {
    Url = Environment.GetEnvironmentVariable("SM_MCP_URL"), Auth = Environment.GetEnvironmentVariable("SM_MCP_AUTH"), Key = Environment.GetEnvironmentVariable("SM_LLM_KEY")
   };
   // Cleared on every run after being read, so processes started later don't inherit them.
   foreach (string k in new[] { "SM_MCP_URL", "SM_MCP_AUTH", "SM_LLM_KEY" }) Environment.SetEnvironmentVariable(k, null);
   bool owner; using (var single = new Mutex(true, "Local\\ShopManagerAi", out owner))
   {
    // 65535 is HWND_BROADCAST, which posts to every top-level window.
    if (!owner) { Native.PostMessage((IntPtr)65535, ActivateMessage, IntPtr.Zero, IntPtr.Zero); return; }
    try { using (var w = new MainWindow(root, ui, dev, selfTest, creds)) Application.Run(w); }
    finally { single.ReleaseMutex(); }
   }
  }
  catch
  {
   MessageBox.Show("Không thể mở trợ lý. Bạn kiểm tra lại bộ cài rồi thử lại nhé.", "ShopManagerAi", MessageBoxButtons.OK, MessageBoxIcon.Error);
  }
 }
}
sealed class Credentials { internal string Url = "", Auth = "", Key = ""; }
sealed class BridgeError : Exception { internal BridgeError(string code) : base(code) { } }
