// Stand-in for Microsoft.Web.WebView2 (the WinForms control and its Core), used off Windows where
// the Edge runtime does not exist. It renders nothing itself: it starts Debian's chromium over the
// control's place on the screen and drives it through the DevTools protocol, with only the members
// that ShopManagerAi calls. Chromium shows no permission prompts over that protocol, so
// PermissionRequested is never raised.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public sealed class WebView2RuntimeNotFoundException : Exception { public WebView2RuntimeNotFoundException(string message) : base(message) { } }
  public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  /// <summary>
  /// These settings are only stored. Nothing in this stub reads them, so they change nothing in
  /// chromium, and each starts false; WebView2 applies them, and most of them start true there.
  /// </summary>
  public sealed class CoreWebView2Settings {
    public bool AreDefaultContextMenusEnabled { get; set; } public bool AreDevToolsEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; } public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; } public bool AreDefaultScriptDialogsEnabled { get; set; }
    public bool IsPinchZoomEnabled { get; set; } public bool IsNonClientRegionSupportEnabled { get; set; }
  }
  public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
  public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
  public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
  public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
  public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
  public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }

  public sealed class CoreWebView2Environment {
    internal string Browser, UserDataFolder;
    /// <summary>
    /// A null userDataFolder makes Directory.CreateDirectory throw inside the task, while WebView2
    /// falls back to a default folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      return Task.Run(delegate {
        string browser = Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium");
        if (!File.Exists(browser)) throw new WebView2RuntimeNotFoundException(browser + " is missing");
        Directory.CreateDirectory(userDataFolder);
        return new CoreWebView2Environment { Browser = browser, UserDataFolder = userDataFolder };
      });
    }
  }

  public sealed class CoreWebView2 {
    // The page's top frame gets chrome.webview. postMessage goes out through a DevTools binding,
    // and __deliver is how PostWebMessageAsString reaches the page's message listeners.
    private const string Script = "(function () { if (window !== window.top) return; var view = new EventTarget();" +
      " view.postMessage = function (message) { window.__webviewPost(JSON.stringify(message)); };" +
      " view.__deliver = function (data) { view.dispatchEvent(new MessageEvent('message', { data: data })); };" +
      " window.chrome = window.chrome || {}; window.chrome.webview = view; })();";
    private readonly Control owner;
    private readonly Process browser;
    private readonly string userDataFolder;
    private readonly ClientWebSocket socket = new ClientWebSocket();
    private readonly BlockingCollection<string> outgoing = new BlockingCollection<string>();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
    private readonly Dictionary<string, string> folders = new Dictionary<string, string>(), frames = new Dictionary<string, string>(), contexts = new Dictionary<string, string>();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private string session, target, mainFrame;
    private object window;
    private int lastId;

    public CoreWebView2Settings Settings { get; private set; }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting, FrameNavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 67
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore 67
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

    internal CoreWebView2(CoreWebView2Environment environment, Control owner) {
      this.owner = owner; userDataFolder = environment.UserDataFolder; Settings = new CoreWebView2Settings();
      File.Delete(Path.Combine(userDataFolder, "DevToolsActivePort"));
      Rectangle place = owner.RectangleToScreen(owner.ClientRectangle);
      browser = Process.Start(new ProcessStartInfo(environment.Browser, "--user-data-dir=\"" + userDataFolder + "\" --remote-debugging-port=0 --no-sandbox --disable-gpu --no-first-run" +
        " --disable-background-networking --disable-component-update --disable-sync --disable-features=LocalNetworkAccessChecks,IsolateOrigins,site-per-process" +
        " --window-position=" + place.X + "," + place.Y + " --window-size=" + place.Width + "," + place.Height + " --test-type --app=data:,") { UseShellExecute = false });
    }

    internal async Task ConnectAsync() {
      // Chromium writes the port that it chose and the browser's socket path once it listens.
      string portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
      for (int waited = 0; !File.Exists(portFile) || File.ReadAllLines(portFile).Length < 2; waited += 100) {
        if (browser.HasExited || waited > 30000) throw new InvalidOperationException("chromium did not start");
        await Task.Delay(100);
      }
      string[] port = File.ReadAllLines(portFile);
      await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port[0] + port[1]), CancellationToken.None);
      new Thread(delegate() { foreach (string message in outgoing.GetConsumingEnumerable()) socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }) { IsBackground = true }.Start();
      _ = Task.Run((Func<Task>)ReceiveLoop);
      var targets = (object[])(await Call(null, "Target.getTargets", new { }))["targetInfos"];
      target = (string)targets.Cast<Dictionary<string, object>>().First(delegate(Dictionary<string, object> t) { return (string)t["type"] == "page"; })["targetId"];
      session = (string)(await Call(null, "Target.attachToTarget", new { targetId = target, flatten = true }))["sessionId"];
      window = (await Call(null, "Browser.getWindowForTarget", new { targetId = target }))["windowId"];
      await Call(null, "Target.setDiscoverTargets", new { discover = true });
      await Call(null, "Browser.setDownloadBehavior", new { behavior = "default", eventsEnabled = true });
      await Call(session, "Page.enable", new { });
      await Call(session, "Runtime.enable", new { });
      await Call(session, "Runtime.addBinding", new { name = "__webviewPost" });
      await Call(session, "Page.addScriptToEvaluateOnNewDocument", new { source = Script });
      mainFrame = (string)((Dictionary<string, object>)((Dictionary<string, object>)(await Call(session, "Page.getFrameTree", new { }))["frameTree"])["frame"])["id"];
      await EnableFetch();
      // The window follows the form, so it stays over the control when the form moves or resizes.
      Form form = owner.FindForm();
      form.LocationChanged += delegate { Place(); }; form.SizeChanged += delegate { Place(); };
    }

    /// <summary>
    /// accessKind is ignored here, so any page can load from the mapped folder, while WebView2
    /// restricts other origins under Deny and DenyCors.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { folders[hostName] = Path.GetFullPath(folderPath); EnableFetch(); }
    /// <summary>
    /// No check is made on uri here, and a failed navigation only faults a task that nobody awaits;
    /// WebView2 throws ArgumentException for an invalid URI.
    /// </summary>
    public void Navigate(string uri) { Call(session, "Page.navigate", new { url = uri }); }
    public void PostWebMessageAsString(string webMessageAsString) { Call(session, "Runtime.evaluate", new { expression = "window.chrome.webview.__deliver(" + json.Serialize(webMessageAsString) + ")" }); }

    // Chromium is asked to close first, so that it ends its own helper processes.
    internal void Close() {
      Call(null, "Browser.close", new { });
      outgoing.CompleteAdding();
      try { if (!browser.WaitForExit(5000)) { browser.Kill(); browser.WaitForExit(5000); } } catch (InvalidOperationException) { }
      browser.Dispose();
    }

    // Every document request is paused, so that navigation can be allowed or cancelled; requests to
    // the mapped hosts are paused too and answered from their folders.
    private Task EnableFetch() {
      var patterns = new List<object> { new { urlPattern = "*", resourceType = "Document" } };
      foreach (string host in folders.Keys) patterns.Add(new { urlPattern = "https://" + host + "/*" });
      return Call(session, "Fetch.enable", new { patterns = patterns });
    }
    private void Place() {
      Form form = owner.FindForm();
      if (form.WindowState == FormWindowState.Minimized) { Call(null, "Browser.setWindowBounds", new { windowId = window, bounds = new { windowState = "minimized" } }); return; }
      Rectangle place = owner.RectangleToScreen(owner.ClientRectangle);
      Call(null, "Browser.setWindowBounds", new { windowId = window, bounds = new { windowState = "normal" } });
      Call(null, "Browser.setWindowBounds", new { windowId = window, bounds = new { left = place.X, top = place.Y, width = place.Width, height = place.Height } });
    }

    private Task<Dictionary<string, object>> Call(string sessionId, string method, object parameters) {
      int id = Interlocked.Increment(ref lastId);
      var answer = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
      pending[id] = answer;
      try { outgoing.Add(sessionId == null ? json.Serialize(new { id = id, method = method, @params = parameters }) : json.Serialize(new { id = id, sessionId = sessionId, method = method, @params = parameters })); }
      catch (InvalidOperationException) { answer.TrySetCanceled(); }
      return answer.Task;
    }

    private async Task ReceiveLoop() {
      byte[] buffer = new byte[65536];
      var message = new MemoryStream();
      while (socket.State == WebSocketState.Open) {
        WebSocketReceiveResult part;
        try { part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); } catch (WebSocketException) { break; }
        if (part.MessageType == WebSocketMessageType.Close) break;
        message.Write(buffer, 0, part.Count);
        if (!part.EndOfMessage) continue;
        var received = (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(message.ToArray()));
        message.SetLength(0);
        TaskCompletionSource<Dictionary<string, object>> answer;
        object id, error;
        if (received.TryGetValue("id", out id) && pending.TryRemove((int)id, out answer)) {
          if (received.TryGetValue("error", out error)) answer.TrySetException(new InvalidOperationException(json.Serialize(error)));
          else answer.TrySetResult((Dictionary<string, object>)received["result"]);
        } else if (received.ContainsKey("method")) {
          // The project's handlers run on the UI thread, as WebView2 raises its events there.
          try { owner.BeginInvoke(new Action(delegate { OnEvent((string)received["method"], (Dictionary<string, object>)received["params"]); })); }
          catch (InvalidOperationException) { }
        }
      }
      foreach (var answer in pending.Values) answer.TrySetCanceled();
    }

    private void OnEvent(string method, Dictionary<string, object> parameters) {
      switch (method) {
        case "Runtime.executionContextCreated": {
          var context = (Dictionary<string, object>)parameters["context"]; object aux;
          if (context.TryGetValue("auxData", out aux)) contexts[context["id"].ToString()] = (string)((Dictionary<string, object>)aux)["frameId"];
          break;
        }
        case "Page.frameNavigated": { var frame = (Dictionary<string, object>)parameters["frame"]; frames[(string)frame["id"]] = (string)frame["url"]; break; }
        case "Runtime.bindingCalled": {
          // The source is the URL of the document whose script posted the message.
          string frame, url;
          if (contexts.TryGetValue(parameters["executionContextId"].ToString(), out frame) && frames.TryGetValue(frame, out url) && WebMessageReceived != null)
            WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = url, WebMessageAsJson = (string)parameters["payload"] });
          break;
        }
        case "Page.loadEventFired": if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs()); break;
        case "Fetch.requestPaused": OnRequestPaused(parameters); break;
        case "Browser.downloadWillBegin": {
          var args = new CoreWebView2DownloadStartingEventArgs();
          if (DownloadStarting != null) DownloadStarting(this, args);
          if (args.Cancel) Call(null, "Browser.cancelDownload", new { guid = parameters["guid"] });
          break;
        }
        case "Target.targetCreated": {
          var info = (Dictionary<string, object>)parameters["targetInfo"]; object opener;
          if (!info.TryGetValue("openerId", out opener) || (string)opener != target) break;
          // This is raised only after chromium has already opened the new target, which is closed
          // again when Handled is set. WebView2 raises it before any window exists and opens none
          // when Handled is true.
          var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)info["url"] };
          if (NewWindowRequested != null) NewWindowRequested(this, args);
          if (args.Handled) Call(null, "Target.closeTarget", new { targetId = info["targetId"] });
          break;
        }
      }
    }

    private void OnRequestPaused(Dictionary<string, object> parameters) {
      object requestId = parameters["requestId"], resourceType;
      Uri uri = new Uri((string)((Dictionary<string, object>)parameters["request"])["url"]);
      if (parameters.TryGetValue("resourceType", out resourceType) && (string)resourceType == "Document") {
        var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri };
        var handler = (string)parameters["frameId"] == mainFrame ? NavigationStarting : FrameNavigationStarting;
        if (handler != null) handler(this, args);
        if (args.Cancel) { Call(session, "Fetch.failRequest", new { requestId = requestId, errorReason = "Aborted" }); return; }
      }
      string folder;
      if (uri.Scheme != "https" || !folders.TryGetValue(uri.Host, out folder)) { Call(session, "Fetch.continueRequest", new { requestId = requestId }); return; }
      // The file is looked up under the mapped folder only; anything else is not found.
      string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
      bool found = path.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(path);
      Call(session, "Fetch.fulfillRequest", new {
        requestId = requestId, responseCode = found ? 200 : 404,
        responseHeaders = new[] { new { name = "Content-Type", value = found ? System.Web.MimeMapping.GetMimeMapping(path) : "text/plain" } },
        body = found ? Convert.ToBase64String(File.ReadAllBytes(path)) : ""
      });
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    private CoreWebView2 starting;
    /// <summary>
    /// The color is only stored and never drawn, unlike WebView2, which paints it behind the page.
    /// </summary>
    public Color DefaultBackgroundColor { get; set; }
    public CoreWebView2 CoreWebView2 { get; private set; }
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      // A second call returns at once, even while the first is still connecting and CoreWebView2
      // is still null; in WebView2, later calls complete only once the core exists.
      if (starting != null) return;
      starting = new CoreWebView2(environment, this);
      await starting.ConnectAsync();
      CoreWebView2 = starting;
    }
    // Disposing the control ends chromium, also while it is still starting.
    protected override void Dispose(bool disposing) { if (disposing && starting != null) starting.Close(); base.Dispose(disposing); }
  }
}
