/*
 * Hosts a borderless WinForms window around a WebView2 page served from a local folder, and
 * answers JSON requests that the page posts to it. Receive parses each request, runs most of them
 * one at a time under bridgeLock, and Dispatch routes them by type to credential storage, a
 * bundled Python launcher, shell opening, upload saving or window control. Each reply carries the
 * request id with either ok and result or an error code. Credentials are split across two files
 * under data: the URL as plain JSON and the secrets protected with DPAPI for the current user.
 * Window bounds are restored at construction and saved on closing, and in selftest mode a result
 * file is written before the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class MainWindow : Form {
  private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
  /// <summary>
  /// root is the install folder that every other path hangs off; ui is served as the app host;
  /// selftest is the result-file path, or null in normal mode.
  /// </summary>
  private readonly string root, ui, data, selftest;
  private readonly bool dev;
  private readonly Credentials fixture;
  /// <summary>
  /// The 32 MB limit (33,554,432 characters) also caps incoming messages, so it bounds the base64
  /// payload of file.saveUpload.
  /// </summary>
  private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
  /// <summary>
  /// Serialises bridge requests other than the three window.* types, so config, launcher and file
  /// work never overlap.
  /// </summary>
  private readonly SemaphoreSlim bridgeLock = new SemaphoreSlim(1, 1);
  /// <summary>
  /// RunPython assigns each launcher process to this job, and StopEngine and the launcher timeout
  /// terminate it.
  /// </summary>
  private readonly ChildJob job = new ChildJob();
  private readonly System.Windows.Forms.Timer selftestTimer = new System.Windows.Forms.Timer { Interval = 60000 };
  /// <summary>
  /// engine is the process whose pid the launcher reported; engineInfo caches that launch result
  /// and is cleared on stop or exit, which forces a relaunch on the next engine.start.
  /// </summary>
  private Process engine;
  private Dictionary<string, object> engineInfo;
  /// <summary>
  /// Set first thing in FormClosing, so Send drops messages and in-flight requests stop before
  /// touching a disposing form.
  /// </summary>
  private bool closing;

  internal MainWindow(string root, string ui, bool dev, string selftest, Credentials fixture) {
    this.root = root; this.ui = ui; this.dev = dev; this.selftest = selftest; this.fixture = fixture;
    data = Path.Combine(root, "data"); Directory.CreateDirectory(data);
    // Padding leaves a one-pixel strip of the form uncovered by the browser, matching the
    // one-pixel DWM frame margins set in OnHandleCreated.
    Text = "ShopManagerAi"; BackColor = Color.White; FormBorderStyle = FormBorderStyle.None; Padding = new Padding(1);
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    MinimumSize = new Size(960, 600); Size = new Size(1280, 800); StartPosition = FormStartPosition.CenterScreen;
    // Restored before the handle exists, so the Manual start position and bounds take effect on
    // first show.
    RestoreBoundsFile(); Controls.Add(web);
    Load += async (s, e) => await InitializeWeb();
    Activated += delegate { Send(new { type = "window.focus", payload = new { focused = true } }); };
    Deactivate += delegate { Send(new { type = "window.focus", payload = new { focused = false } }); };
    SizeChanged += delegate { SendWindowState(); };
    // closing is set before the job is disposed, so late replies are dropped; bounds are saved
    // while WindowState is still meaningful.
    FormClosing += delegate { closing = true; selftestTimer.Stop(); job.Dispose(); SaveBoundsFile(); };
    FormClosed += delegate { web.Dispose(); if (engine != null) engine.Dispose(); selftestTimer.Dispose(); };
    // Fires only if the page never sends selftest.finish within 60 seconds; FinishSelftest writes
    // the failure and closes the form.
    selftestTimer.Tick += delegate { FinishSelftest(new { ok = false, error = "selftest_timeout" }); };
  }

  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    // Sets a DWM window attribute, then extends the DWM frame one pixel into each edge of the
    // client area of the borderless form.
    int round = 2; Native.DwmSetWindowAttribute(Handle, 33, ref round, 4);
    Native.Margins margins = new Native.Margins { Left = 1, Right = 1, Top = 1, Bottom = 1 };
    Native.DwmExtendFrameIntoClientArea(Handle, ref margins);
  }
  private void SendWindowState() { Send(new { type = "window.state", payload = new { maximized = WindowState == FormWindowState.Maximized } }); }
  protected override void WndProc(ref Message m) {
    // On WM_NCCALCSIZE with wParam set, keeping the proposed rectangle as the client area removes
    // the standard frame. When maximised, it is clamped to the working area: a proposed
    // -8,-8,1928,1048 on a 0,0,1920,1040 work area becomes 0,0,1920,1040.
    if (m.Msg == 0x0083 && m.WParam != IntPtr.Zero) {
      Native.Rect r = (Native.Rect)Marshal.PtrToStructure(m.LParam, typeof(Native.Rect));
      if (Native.IsZoomed(Handle)) {
        Rectangle work = Screen.FromHandle(Handle).WorkingArea;
        r.Left = Math.Max(r.Left, work.Left); r.Top = Math.Max(r.Top, work.Top);
        r.Right = Math.Min(r.Right, work.Right); r.Bottom = Math.Min(r.Bottom, work.Bottom);
      }
      Marshal.StructureToPtr(r, m.LParam, false); m.Result = IntPtr.Zero; return;
    }
    // On WM_NCHITTEST in the normal state, lParam packs screen x in the low 16 bits and y in the
    // high 16. The short casts keep negative coordinates on monitors left of or above the primary.
    if (m.Msg == 0x0084 && WindowState == FormWindowState.Normal) {
      long value = m.LParam.ToInt64();
      Point point = PointToClient(new Point((short)value, (short)(value >> 16)));
      // The resize band is 6 px at 96 DPI and scales with DPI, for example 6*144/96 = 9 px at
      // 150%.
      int frame = Math.Max(6, (int)(6 * Native.GetDpiForWindow(Handle) / 96));
      bool left = point.X < frame, right = point.X >= ClientSize.Width - frame;
      bool top = point.Y < frame, bottom = point.Y >= ClientSize.Height - frame;
      // Corners win over edges; codes 10 to 17 are the standard left, right, top and bottom
      // hit-test codes. For example, a point at (3, 400) in a 1280x800 client gives 10, while 0
      // falls through to the base handler.
      int hit = top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 0;
      if (hit != 0) { m.Result = new IntPtr(hit); return; }
    }
    // Restores the window from minimised and brings it to the foreground, then still lets the base
    // class see the message.
    if (m.Msg == (int)Program.ActivateMessage) { if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Show(); Native.SetForegroundWindow(Handle); }
    base.WndProc(ref m);
  }

  private async Task InitializeWeb() {
    try {
      // Started before WebView2 is created, so a hang while the browser starts also ends the
      // selftest.
      if (selftest != null) selftestTimer.Start();
      CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "webview2"));
      // The form can be closed while the environment is being created; continuing would touch a
      // disposing control.
      if (closing) return;
      await web.EnsureCoreWebView2Async(env);
      CoreWebView2 core = web.CoreWebView2;
      // Context menus, dev tools and browser accelerator keys are available only in dev mode.
      core.Settings.AreDefaultContextMenusEnabled = dev;
      core.Settings.AreDevToolsEnabled = dev;
      core.Settings.IsZoomControlEnabled = false;
      core.Settings.AreBrowserAcceleratorKeysEnabled = dev;
      core.Settings.IsStatusBarEnabled = false;
      core.Settings.AreDefaultScriptDialogsEnabled = false;
      core.Settings.IsPinchZoomEnabled = false;
      // Lets the page mark its own drag regions with the CSS app-region property, which replaces
      // the title bar removed by the borderless style.
      core.Settings.IsNonClientRegionSupportEnabled = true;
      core.NavigationCompleted += delegate { SendWindowState(); Send(new { type = "window.focus", payload = new { focused = ContainsFocus } }); };
      core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
      core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
      core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = !Trusted(e.Uri); };
      // Frames may also load the output host, so generated files can be shown inside the page.
      core.FrameNavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = !Trusted(e.Uri) && !IsOutputFile(e.Uri); };
      core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
      core.WebMessageReceived += Receive;
      // Deny blocks cross-origin resource access between the two virtual hosts, so output files
      // reach the page only through frame navigation.
      core.SetVirtualHostNameToFolderMapping("app.shopmanagerai", ui, CoreWebView2HostResourceAccessKind.Deny);
      string output = Path.Combine(root, "output"); Directory.CreateDirectory(output);
      core.SetVirtualHostNameToFolderMapping("files.shopmanagerai", output, CoreWebView2HostResourceAccessKind.Deny);
      core.Navigate(selftest == null ? "https://app.shopmanagerai/index.html" : "https://app.shopmanagerai/index.html?selftest=1");
    } catch (WebView2RuntimeNotFoundException) {
      if (selftest != null) { FinishSelftest(new { ok = false, error = "webview2_missing" }); return; }
      MessageBox.Show(this, "Máy chưa có thành phần hiển thị trợ lý. Bạn cài đặt ở trang sắp mở rồi mở lại trợ lý nhé.", "ShopManagerAi", MessageBoxButtons.OK, MessageBoxIcon.Information);
      Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
      Close();
    } catch {
      if (selftest != null) { FinishSelftest(new { ok = false, error = "ui_failed" }); return; }
      MessageBox.Show(this, "Chưa mở được giao diện trợ lý. Bạn thử cài lại nhé.", "ShopManagerAi"); Close();
    }
  }

  private static bool Trusted(string value) { Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "app.shopmanagerai" && uri.IsDefaultPort && uri.UserInfo == ""; }
  private static bool IsOutputFile(string value) { Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "files.shopmanagerai" && uri.IsDefaultPort && uri.UserInfo == ""; }
  /// <summary>
  /// Posts the message as a string, so the page must parse it. Messages are dropped before the
  /// browser is ready and once closing starts.
  /// </summary>
  private void Send(object message) { if (!closing && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsString(json.Serialize(message)); }

  /// <summary>
  /// Messages from any other origin are ignored without a reply. Because this is async void, every
  /// failure must be caught here and turned into an error reply.
  /// </summary>
  private async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
    if (closing || !Trusted(e.Source)) return;
    object id = null; bool locked = false;
    try {
      var msg = json.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
      // The id must be a string or a value that JavaScriptSerializer returns as an int. Errors
      // raised before the id is read reply with a null id.
      if (msg == null || !msg.TryGetValue("id", out id) || !(id is string || id is int)) throw new BridgeError("invalid_request");
      string type = TextAt(msg, "type"); var payload = ObjectAt(msg, "payload", false);
      // Window commands skip the lock, so minimise and close still work while a long request holds
      // it, such as a launcher run of up to 45 seconds.
      if (type != "window.minimize" && type != "window.toggleMaximize" && type != "window.close") { await bridgeLock.WaitAsync(); locked = true; }
      // A request that waited on the lock while the form closed ends without any reply.
      if (closing) return;
      object result = await Dispatch(type, payload);
      Send(new { id = id, ok = true, result = result });
    } catch (BridgeError error) { Send(new { id = id, ok = false, error = error.Message }); }
    catch { Send(new { id = id, ok = false, error = "operation_failed" }); }
    finally { if (locked) bridgeLock.Release(); }
  }

  private async Task<object> Dispatch(string type, Dictionary<string, object> payload) {
    switch (type) {
      case "app.info":
        SendWindowState();
        Send(new { type = "window.focus", payload = new { focused = ContainsFocus } });
        return new { version = "0.1.0", root = root };
      // Only a masked key ever goes back to the page; an unreadable stored config surfaces as
      // config_invalid.
      case "config.get": { var c = ReadCredentials(); return new { configured = Complete(c), url = c.Url, secret = Mask(c.Key) }; }
      // Tests page-supplied values merged over the stored ones, without saving anything.
      case "config.test": return await RunPython("test", MergeCredentials(payload, false));
      // Saving requires a new connection document, and it stops the engine so the next start picks
      // up the new credentials.
      case "config.save": { var credentials = MergeCredentials(payload, true); if (!Complete(credentials)) throw new BridgeError("config_incomplete"); SaveCredentials(credentials); StopEngine(); return new { ok = true }; }
      case "engine.start": {
        // A live engine with cached info returns the same result without rerunning the launcher.
        if (engine != null && !engine.HasExited && engineInfo != null) return engineInfo;
        var credentials = ReadCredentials();
        // The fixture is used only when the stored credentials are incomplete.
        if (!Complete(credentials) && fixture != null) credentials = fixture;
        if (!Complete(credentials)) throw new BridgeError("config_incomplete");
        ValidateUrl(credentials.Url);
        var result = await RunPython("start --ui-origin https://app.shopmanagerai", credentials);
        object ok;
        // A successful launch must report a pid, and the engine is then tracked by that process.
        if (result.TryGetValue("ok", out ok) && ok is bool && (bool)ok) {
          if (closing) throw new BridgeError("engine_failed");
          if (engine != null) engine.Dispose();
          var running = Process.GetProcessById(Convert.ToInt32(result["pid"]));
          engine = running; engineInfo = result;
          // Exited runs off the UI thread, so it is marshalled back. The engine == running check
          // stops an older engine's exit from clearing the info of a newer one, and an unreadable
          // exit code is reported as -1.
          running.Exited += delegate {
            int code = -1; try { code = running.ExitCode; } catch (InvalidOperationException) {}
            if (!closing && IsHandleCreated) {
              try { BeginInvoke(new System.Action(delegate { if (engine == running) { engineInfo = null; Send(new { type = "engine.exited", payload = new { code = code } }); } })); }
              catch (InvalidOperationException) {}
            }
          };
          running.EnableRaisingEvents = true;
        }
        return result;
      }
      case "engine.stop": StopEngine(); return new { ok = true };
      case "shell.open":
      case "shell.reveal": {
        // Both commands accept only paths that AllowedPath confines to the output, input or users
        // folders.
        string path = AllowedPath(TextAt(payload, "path"));
        if (type == "shell.reveal") Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        else OpenWithShell(path);
        return new { ok = true };
      }
      case "file.saveUpload": return SaveUpload(payload);
      // Standard Yes/No buttons cannot be relabelled, so the page's labels are appended to the
      // text, and No is the default button.
      case "dialog.confirm": {
        string ok = TextAt(payload, "okText"), cancel = TextAt(payload, "cancelText");
        string message = TextAt(payload, "message") + "\n\nCó: " + ok + "\nKhông: " + cancel;
        return new { ok = MessageBox.Show(this, message, TextAt(payload, "title"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes };
      }
      case "window.setTitle": Text = TextAt(payload, "text"); return new { ok = true };
      case "window.minimize": WindowState = FormWindowState.Minimized; return new { ok = true };
      case "window.toggleMaximize": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; return new { ok = true };
      // Close is posted, so Receive sends this reply before the form starts closing.
      case "window.close": BeginInvoke(new System.Action(Close)); return new { ok = true };
      case "app.openClientFolder": OpenWithShell(root); return new { ok = true };
      case "app.openExternal": {
        // Only https links to one fixed host on the default port with no user info are opened;
        // everything else reports path_denied.
        Uri uri; if (!Uri.TryCreate(TextAt(payload, "url"), UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "panel.vendor.example" || !uri.IsDefaultPort || uri.UserInfo != "") throw new BridgeError("path_denied");
        OpenWithShell(uri.AbsoluteUri); return new { ok = true };
      }
      case "selftest.finish": {
        // Available only when dev mode and a selftest path are both set.
        if (!dev || selftest == null) throw new BridgeError("invalid_request");
        FinishSelftest(new {
          ok = payload.ContainsKey("ok") && payload["ok"] is bool && (bool)payload["ok"],
          appInfo = payload.ContainsKey("appInfo") && object.Equals(payload["appInfo"], true),
          configGet = payload.ContainsKey("configGet") && object.Equals(payload["configGet"], true),
          engineStart = payload.ContainsKey("engineStart") && object.Equals(payload["engineStart"], true),
          health = payload.ContainsKey("health") && object.Equals(payload["health"], true),
          pid = engine == null ? 0 : engine.Id
        });
        return new { ok = true };
      }
      default: throw new BridgeError("unknown_type");
    }
  }

  /// <summary>
  /// Mono 6.8 looks up xdg-open for a file or link that is not a program but never starts it, so
  /// off Windows xdg-open is started by name.
  /// </summary>
  private static void OpenWithShell(string target) { Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(target) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false }); }

  /// <summary>
  /// When the key is absent and not required, an empty dictionary is returned, so a missing payload
  /// reads as {}. A present key whose value is not an object, such as payload: null, is rejected.
  /// </summary>
  private static Dictionary<string, object> ObjectAt(Dictionary<string, object> parent, string key, bool required) {
    object value;
    if (parent.TryGetValue(key, out value) && value is Dictionary<string, object>) return (Dictionary<string, object>)value;
    if (!required && !parent.ContainsKey(key)) return new Dictionary<string, object>();
    throw new BridgeError("invalid_request");
  }
  private static string TextAt(Dictionary<string, object> parent, string key) { object value; if (!parent.TryGetValue(key, out value) || !(value is string)) throw new BridgeError("invalid_request"); return (string)value; }
  private static void ValidateUrl(string value) {
    Uri uri; System.Net.IPAddress address;
    if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https") || (uri.Host != "localhost" && (!System.Net.IPAddress.TryParse(uri.DnsSafeHost, out address) || !System.Net.IPAddress.IsLoopback(address))) || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "") throw new BridgeError("invalid_ai_connect");
  }
  private static bool Complete(Credentials value) { return !string.IsNullOrWhiteSpace(value.Url) && !string.IsNullOrWhiteSpace(value.Auth) && !string.IsNullOrWhiteSpace(value.Key); }
  /// <summary>
  /// An empty key gives an empty string, and only keys longer than 7 characters show their last
  /// four. A key ending in wxyz gives sk-••••wxyz, while a 6-character key gives just sk-••••.
  /// </summary>
  private static string Mask(string key) { return string.IsNullOrEmpty(key) ? "" : "sk-••••" + (key.Length > 7 ? key.Substring(key.Length - 4) : ""); }

  private Credentials ReadCredentials() {
    string configPath = Path.Combine(data, "cau-hinh.json"), keyPath = Path.Combine(data, "key.dpapi");
    // Missing files are not an error; they yield empty, incomplete credentials.
    if (!File.Exists(configPath) || !File.Exists(keyPath)) return new Credentials();
    try {
      var config = json.DeserializeObject(File.ReadAllText(configPath, Encoding.UTF8)) as Dictionary<string, object>;
      byte[] encrypted = ProtectedData.Unprotect(File.ReadAllBytes(keyPath), null, DataProtectionScope.CurrentUser);
      try {
        var secret = json.DeserializeObject(Encoding.UTF8.GetString(encrypted)) as Dictionary<string, object>;
        Credentials credentials = new Credentials { Url = TextAt(config, "mcp_url"), Auth = TextAt(secret, "mcp_auth"), Key = TextAt(secret, "api_key") };
        ValidateUrl(credentials.Url);
        return credentials;
      } finally { Array.Clear(encrypted, 0, encrypted.Length); }
    } catch { throw new BridgeError("config_invalid"); }
  }
  private Credentials MergeCredentials(Dictionary<string, object> payload, bool requireConnect) {
    // Stored settings that cannot be read, such as a key file from another Windows user, give way
    // to a new connection from the page, so that they can be replaced.
    Credentials credentials;
    try { credentials = ReadCredentials(); } catch (BridgeError) { if (!payload.ContainsKey("aiConnectJson")) throw; credentials = new Credentials(); }
    if (payload.ContainsKey("aiConnectJson")) {
      try {
        var document = json.DeserializeObject(TextAt(payload, "aiConnectJson")) as Dictionary<string, object>;
        if (document == null) throw new BridgeError("invalid_ai_connect");
        // Accepts either a bare {url, headers} document or a full one nested under
        // mcpServers.shopmanager.
        if (document.ContainsKey("mcpServers")) document = ObjectAt(ObjectAt(document, "mcpServers", true), "shopmanager", true);
        credentials.Url = TextAt(document, "url"); ValidateUrl(credentials.Url);
        credentials.Auth = TextAt(ObjectAt(document, "headers", true), "Authorization");
        if (credentials.Auth.Contains('\r') || credentials.Auth.Contains('\n')) throw new BridgeError("invalid_ai_connect");
      } catch { throw new BridgeError("invalid_ai_connect"); }
    } else if (requireConnect) throw new BridgeError("invalid_ai_connect");
    // Without apiKey the stored key is kept; a supplied key is trimmed and must be a single line.
    if (payload.ContainsKey("apiKey")) {
      credentials.Key = TextAt(payload, "apiKey").Trim();
      if (credentials.Key.Contains('\r') || credentials.Key.Contains('\n')) throw new BridgeError("config_incomplete");
    }
    return credentials;
  }
  private void SaveCredentials(Credentials value) {
    // The plaintext buffer is wiped once protected, even if protection throws.
    byte[] plainSecret = Encoding.UTF8.GetBytes(json.Serialize(new { mcp_auth = value.Auth, api_key = value.Key }));
    byte[] secret;
    try { secret = ProtectedData.Protect(plainSecret, null, DataProtectionScope.CurrentUser); }
    finally { Array.Clear(plainSecret, 0, plainSecret.Length); }
    string keyPath = Path.Combine(data, "key.dpapi");
    byte[] previousSecret = File.Exists(keyPath) ? File.ReadAllBytes(keyPath) : null;
    // The key file is written first. If the config write then fails, the previous key file is
    // restored, or deleted when there was none, so the two files are not left mismatched.
    AtomicWrite(keyPath, secret);
    try { AtomicWrite(Path.Combine(data, "cau-hinh.json"), Encoding.UTF8.GetBytes(json.Serialize(new { mcp_url = value.Url, version = 1 }))); }
    catch {
      if (previousSecret == null) File.Delete(keyPath); else AtomicWrite(keyPath, previousSecret);
      throw;
    }
  }
  private static void AtomicWrite(string path, byte[] bytes) {
    // The temp file sits beside the target, so File.Replace and File.Move stay on one volume, and
    // the random suffix keeps writers from colliding.
    string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      // Flush(true) pushes the bytes to disk before the swap; the finally removes a leftover temp
      // file after any failure.
      using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
      if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
    } finally { if (File.Exists(temporary)) File.Delete(temporary); }
  }

  private async Task<Dictionary<string, object>> RunPython(string command, Credentials credentials) {
    // Runs the bundled Python with -s, which skips the user site-packages folder, and passes the
    // command words after the launcher script.
    ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "bin", "python", "python.exe"), "-s \"" + Path.Combine(root, "tools", "khoi-dong", "khoi_dong.py") + "\" " + command) {
      WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
      StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
    };
    // Credentials travel in environment variables rather than on the command line; a null value
    // becomes an empty string.
    info.EnvironmentVariables["SM_LLM_KEY"] = credentials.Key ?? "";
    info.EnvironmentVariables["SM_MCP_URL"] = credentials.Url ?? "";
    info.EnvironmentVariables["SM_MCP_AUTH"] = credentials.Auth ?? "";
    info.EnvironmentVariables["SM_LAUNCHER_GATE"] = "1";
    using (Process process = new Process { StartInfo = info }) {
      process.Start();
      try {
        // If the job assignment or the stdin write fails, the process is killed so it cannot
        // outlive the error.
        job.Assign(process);
        process.StandardInput.WriteLine("start");
        process.StandardInput.Close();
      } catch {
        try { process.Kill(); } catch (InvalidOperationException) {}
        throw;
      }
      // Both pipes are drained concurrently while waiting, so a full output buffer cannot stall
      // the child.
      Task<string> stdout = process.StandardOutput.ReadToEndAsync(), stderr = process.StandardError.ReadToEndAsync();
      Task exited = Task.Run(delegate { process.WaitForExit(); });
      // After 45 seconds the whole job is terminated and engine_timeout is reported.
      if (await Task.WhenAny(exited, Task.Delay(45000)) != exited) {
        job.Terminate();
        throw new BridgeError("engine_timeout");
      }
      // stderr is awaited only to finish draining; success needs exit code 0 and a JSON object on
      // stdout.
      string output = await stdout; await stderr;
      if (process.ExitCode != 0) throw new BridgeError("engine_failed");
      var result = json.DeserializeObject(output) as Dictionary<string, object>;
      if (result == null) throw new BridgeError("engine_failed");
      return result;
    }
  }
  /// <summary>
  /// engine itself is left set; clearing engineInfo is what makes engine.start relaunch.
  /// </summary>
  private void StopEngine() { job.Terminate(); engineInfo = null; }

  private string AllowedPath(string value, bool mustExist = true) {
    // Relative paths resolve against root, and GetFullPath collapses dot segments, so
    // output/../data/x becomes root\data\x and is denied below.
    string path = Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(root, value));
    // A second colon, as in a file:stream suffix, is rejected.
    if (path.Contains(':') && path.IndexOf(':') != path.LastIndexOf(':')) throw new BridgeError("path_denied");
    if (!(new[] { "output", "input", "users" }).Any(delegate(string folder) {
      string parent = Path.Combine(root, folder);
      // The separator suffix stops a sibling such as output2 from matching output.
      return path.Equals(parent, StringComparison.OrdinalIgnoreCase) || path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    })) throw new BridgeError("path_denied");
    // Walks every ancestor up to the drive root and rejects the path if any existing entry is a
    // reparse point.
    for (string current = path; current != null; current = Path.GetDirectoryName(current)) {
      if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new BridgeError("path_denied");
    }
    if (mustExist && !File.Exists(path) && !Directory.Exists(path)) throw new BridgeError("file_missing");
    return path;
  }
  private object SaveUpload(Dictionary<string, object> payload) {
    string name = TextAt(payload, "name");
    // The name must be a bare file name with no invalid characters and no trailing dot or space.
    if (String.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(".") || name.EndsWith(" ") || name == "." || name == "..") throw new BridgeError("invalid_filename");
    string stem = Path.GetFileNameWithoutExtension(name).Split('.')[0].ToUpperInvariant();
    // Reserved device names are checked on the part before the first dot: nul.tar.gz and COM1.txt
    // are rejected, while COM10 passes because it has five characters.
    if (new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" }.Contains(stem) || ((stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT"))) && stem[3] >= '0' && stem[3] <= '9')) throw new BridgeError("invalid_filename");
    byte[] bytes;
    try { bytes = Convert.FromBase64String(TextAt(payload, "base64")); }
    catch (FormatException) { throw new BridgeError("invalid_upload"); }
    // Files go into a per-day folder named from the local date. The path is checked before
    // creation, then checked again once the folder exists.
    string directory = Path.Combine(root, "input", DateTime.Now.ToString("yyyy-MM-dd")); AllowedPath(directory, false);
    Directory.CreateDirectory(directory); AllowedPath(directory);
    for (int attempt = 1; ; attempt += 1) {
      string path = Path.Combine(directory, attempt == 1 ? name : Path.GetFileNameWithoutExtension(name) + "-" + attempt + Path.GetExtension(name));
      FileStream stream;
      // CreateNew fails on an existing file, so report.pdf moves on to report-2.pdf, then
      // report-3.pdf. Other IO errors propagate.
      try { stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
      catch (IOException) when (File.Exists(path)) { continue; }
      try {
        using (stream) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
      } catch { File.Delete(path); throw; }
      return new { path = path };
    }
  }

  private void RestoreBoundsFile() {
    try {
      string path = Path.Combine(data, "cua-so.json");
      if (!File.Exists(path)) return;
      var saved = json.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
      if (saved == null) return;
      // The saved size is raised to at least 960x600, matching MinimumSize.
      Rectangle bounds = new Rectangle(Convert.ToInt32(saved["x"]), Convert.ToInt32(saved["y"]), Math.Max(960, Convert.ToInt32(saved["width"])), Math.Max(600, Convert.ToInt32(saved["height"])));
      // The position is applied only if at least 100x100 px overlap some screen's working area, so
      // the window cannot reopen off-screen; the maximised flag applies regardless.
      if (Screen.AllScreens.Any(delegate(Screen screen) { var intersection = Rectangle.Intersect(screen.WorkingArea, bounds); return intersection.Width >= 100 && intersection.Height >= 100; })) { StartPosition = FormStartPosition.Manual; Bounds = bounds; }
      if (object.Equals(saved["maximized"], true)) WindowState = FormWindowState.Maximized;
    } catch (Exception error) { if (!(error is IOException) && !(error is ArgumentException) && !(error is InvalidOperationException) && !(error is FormatException) && !(error is InvalidCastException) && !(error is KeyNotFoundException) && !(error is OverflowException)) throw; }
  }
  private void SaveBoundsFile() {
    try {
      // When maximised or minimised, RestoreBounds gives the normal-size rectangle, so that is
      // what gets stored.
      Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
      AtomicWrite(Path.Combine(data, "cua-so.json"), Encoding.UTF8.GetBytes(json.Serialize(new { x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height, maximized = WindowState == FormWindowState.Maximized })));
    } catch (IOException) {
    } catch (UnauthorizedAccessException) {
    }
  }
  private void FinishSelftest(object result) {
    try { AtomicWrite(Path.GetFullPath(selftest), Encoding.UTF8.GetBytes(json.Serialize(result))); }
    finally { BeginInvoke(new System.Action(Close)); }
  }
}
