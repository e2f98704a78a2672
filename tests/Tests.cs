/*
 * xUnit tests that drive MainWindow through its private Dispatch method by reflection, each in a
 * fresh temporary install root. They check that the window remembers its bounds, that ChildJob
 * ends orphaned grandchildren, and how config saving and testing behave. They also cover engine
 * start and stop, a self-test run of the built program under mono, upload naming, and the folder
 * limits on opening files. Processes are judged alive by reading /proc, and WinForms messages keep
 * being pumped while a bridge task runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public sealed class Tests {
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  private static readonly string App = Path.GetDirectoryName(typeof(MainWindow).Assembly.Location);

  // An install root of its own for each test, sharing the built program's bin/, tools/ and ui/.
  private static string NewRoot() {
    string root = Path.Combine(Path.GetTempPath(), "sm-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(root);
    // Each ln is waited for, so the links exist before the window is built on this root.
    foreach (string part in new[] { "bin", "tools", "ui" }) Process.Start("ln", "-s \"" + Path.Combine(App, part) + "\" \"" + Path.Combine(root, part) + "\"").WaitForExit();
    return root;
  }
  private static MainWindow NewWindow(string root) { return new MainWindow(root, Path.Combine(root, "ui"), false, null, null); }
  /// <summary>
  /// Messages keep being pumped instead of blocking, so that work Dispatch posts back to this
  /// thread can still run. GetResult rethrows the task's own exception rather than an
  /// AggregateException.
  /// </summary>
  private static T Wait<T>(Task<T> task) { while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); } return task.GetAwaiter().GetResult(); }
  // Runs one bridge request through MainWindow's own Dispatch and gives its result as JSON data.
  private static Dictionary<string, object> Call(MainWindow window, string type, object payload) {
    MethodInfo dispatch = typeof(MainWindow).GetMethod("Dispatch", BindingFlags.NonPublic | BindingFlags.Instance);
    // The payload is round-tripped through JSON, so the request arrives as the same dictionary
    // shape a page message would give.
    var request = (Dictionary<string, object>)Json.DeserializeObject(Json.Serialize(payload));
    // The result is re-serialized, so assertions compare plain JSON values. Unwrapping
    // TargetInvocationException lets a BridgeError thrown before Dispatch's first await reach
    // Assert.Throws.
    try { return (Dictionary<string, object>)Json.DeserializeObject(Json.Serialize(Wait((Task<object>)dispatch.Invoke(window, new object[] { type, request })))); }
    catch (TargetInvocationException error) { throw error.InnerException; }
  }
  /// <summary>
  /// Gives the BridgeError message, which the tests compare with error codes such as path_denied.
  /// </summary>
  private static string Error(MainWindow window, string type, object payload) { return Assert.Throws<BridgeError>(delegate { Call(window, type, payload); }).Message; }
  /// <summary>
  /// A zombie, which has exited but not yet been reaped, still has a status file, so State Z counts
  /// as not running.
  /// </summary>
  private static bool Running(int pid) { string status = "/proc/" + pid + "/status"; return File.Exists(status) && !File.ReadAllText(status).Contains("State:\tZ"); }
  private static string Connect(string url, string auth) { return Json.Serialize(new { mcpServers = new { shopmanager = new { url = url, headers = new { Authorization = auth } } } }); }

  [Fact]
  public void WindowRemembersItsBounds() {
    string root = NewRoot(), file = Path.Combine(root, "data", "cua-so.json");
    using (MainWindow window = NewWindow(root)) { window.Show(); window.Bounds = new Rectangle(40, 30, 1000, 700); window.Close(); }
    var saved = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file));
    // JavaScriptSerializer reads these numbers back as int, so the boxed values equal the int
    // literals here.
    Assert.Equal(new object[] { 40, 30, 1000, 700, false }, new[] { saved["x"], saved["y"], saved["width"], saved["height"], saved["maximized"] });
    // A small saved size is raised to the minimum; a place off every screen is not used.
    File.WriteAllText(file, "{\"x\":50,\"y\":60,\"width\":400,\"height\":300,\"maximized\":false}");
    // 400 by 300 comes back as 960 by 600, while the position 50,60 is kept.
    using (MainWindow window = NewWindow(root)) Assert.Equal(new Rectangle(50, 60, 960, 600), window.Bounds);
    File.WriteAllText(file, "{\"x\":-5000,\"y\":-5000,\"width\":1000,\"height\":700,\"maximized\":false}");
    using (MainWindow window = NewWindow(root)) Assert.Equal(FormStartPosition.CenterScreen, window.StartPosition);
  }

  [Fact]
  public void TerminateEndsTheChildOfAnExitedProcess() {
    using (ChildJob job = new ChildJob())
    using (Process shell = Process.Start(new ProcessStartInfo("sh", "-c 'read line; sleep 300 & echo $!'") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })) {
      job.Assign(shell);
      shell.StandardInput.WriteLine("go");
      int child = int.Parse(shell.StandardOutput.ReadLine());
      shell.WaitForExit();
      // The child must outlive the shell, or Terminate would prove nothing.
      Assert.True(Running(child));
      job.Terminate();
      Assert.False(Running(child));
    }
  }

  [Fact]
  public void ConfigSaveKeepsTheConnectionAndMasksTheKey() {
    string root = NewRoot();
    using (MainWindow window = NewWindow(root)) {
      Assert.Equal(false, Call(window, "config.get", new { })["configured"]);
      Assert.Equal(true, Call(window, "config.save", new { aiConnectJson = Connect("http://127.0.0.1:8765/mcp", "Bearer abc"), apiKey = " sk-test-12345678 " })["ok"]);
      var config = Call(window, "config.get", new { });
      // The surrounding spaces of the key are gone, and only "sk-" and the last four characters,
      // 5678, show.
      Assert.Equal(new object[] { true, "http://127.0.0.1:8765/mcp", "sk-••••5678" }, new[] { config["configured"], config["url"], config["secret"] });
      // A server off this machine and a connection without its headers are refused.
      Assert.Equal("invalid_ai_connect", Error(window, "config.save", new { aiConnectJson = Connect("https://shop.example/mcp", "Bearer abc"), apiKey = "sk-x" }));
      Assert.Equal("invalid_ai_connect", Error(window, "config.save", new { aiConnectJson = "{\"url\":\"http://localhost:1/mcp\"}", apiKey = "sk-x" }));
      // The refused saves left the earlier connection in place.
      Assert.Equal("http://127.0.0.1:8765/mcp", Call(window, "config.get", new { })["url"]);
      // A key file that cannot be read is replaced by a new save.
      File.WriteAllBytes(Path.Combine(root, "data", "key.dpapi"), new byte[] { 1, 2, 3 });
      Call(window, "config.save", new { aiConnectJson = Connect("http://127.0.0.1:8765/mcp", "Bearer abc"), apiKey = "sk-new-87654321" });
      Assert.Equal("sk-••••4321", Call(window, "config.get", new { })["secret"]);
    }
  }

  [Fact]
  public void ConfigTestAsksTheMcpServer() {
    // The test takes the server's port from its first line of output.
    using (Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(App, "mcp_server.py") + "\" 0 \"Bearer right\"") { UseShellExecute = false, RedirectStandardOutput = true }))
    using (MainWindow window = NewWindow(NewRoot())) {
      // The server is killed even when an assertion fails, so it never outlives the test.
      try {
        string url = "http://127.0.0.1:" + server.StandardOutput.ReadLine() + "/mcp";
        Assert.Equal(true, Call(window, "config.test", new { aiConnectJson = Connect(url, "Bearer right"), apiKey = "sk-x" })["ok"]);
        var refused = Call(window, "config.test", new { aiConnectJson = Connect(url, "Bearer wrong"), apiKey = "sk-x" });
        Assert.Equal(new object[] { false, "refused" }, new[] { refused["ok"], refused["error"] });
      } finally { server.Kill(); }
    }
  }

  [Fact]
  public void EngineStartsAndStops() {
    using (MainWindow window = NewWindow(NewRoot())) {
      Assert.Equal("config_incomplete", Error(window, "engine.start", new { }));
      Call(window, "config.save", new { aiConnectJson = Connect("http://localhost:8765/mcp", "Bearer abc"), apiKey = "sk-test-12345678" });
      var engine = Call(window, "engine.start", new { });
      int pid = (int)engine["pid"];
      Assert.True(Running(pid));
      // This is a plain text match, so it depends on the health reply having exactly one space
      // after the colon.
      Assert.Contains("\"ok\": true", new WebClient().DownloadString((string)engine["url"] + "/health"));
      Call(window, "engine.stop", new { });
      Assert.False(Running(pid));
    }
  }

  [Fact]
  public void SelfTestRunsThePageAndStartsTheEngine() {
    string root = NewRoot(), result = Path.Combine(root, "selftest.json");
    // The program runs as a separate mono process, gets its connection from these environment
    // variables and writes its findings to the result file; it is given 90 seconds to exit.
    var start = new ProcessStartInfo("mono", "\"" + Path.Combine(App, "ShopManagerAi.exe") + "\" --root \"" + root + "\" --dev --selftest \"" + result + "\"") { UseShellExecute = false };
    start.EnvironmentVariables["SM_MCP_URL"] = "http://127.0.0.1:8765/mcp"; start.EnvironmentVariables["SM_MCP_AUTH"] = "Bearer abc"; start.EnvironmentVariables["SM_LLM_KEY"] = "sk-test-12345678";
    using (Process program = Process.Start(start)) Assert.True(program.WaitForExit(90000));
    var finish = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(result));
    Assert.Equal(new object[] { true, true, true, true, true }, new[] { finish["ok"], finish["appInfo"], finish["configGet"], finish["engineStart"], finish["health"] });
    Assert.NotEqual(0, finish["pid"]);
    // The engine ended with the window.
    Assert.False(Running((int)finish["pid"]));
  }

  [Fact]
  public void UploadNeverOverwritesAndRefusesBadNames() {
    string root = NewRoot();
    using (MainWindow window = NewWindow(root)) {
      string day = Path.Combine(root, "input", DateTime.Now.ToString("yyyy-MM-dd"));
      Assert.Equal(Path.Combine(day, "a.pdf"), Call(window, "file.saveUpload", new { name = "a.pdf", base64 = "aGVsbG8=" })["path"]);
      // A second upload of the same name gets the suffix -2, and the first file keeps its content.
      Assert.Equal(Path.Combine(day, "a-2.pdf"), Call(window, "file.saveUpload", new { name = "a.pdf", base64 = "d29ybGQ=" })["path"]);
      Assert.Equal("hello", File.ReadAllText(Path.Combine(day, "a.pdf")));
      // These cover reserved device names, even with several extensions, a climb out of the
      // folder, a trailing dot and an empty name.
      foreach (string name in new[] { "nul.txt", "COM1.tar.gz", "../a.pdf", "a.", "" }) Assert.Equal("invalid_filename", Error(window, "file.saveUpload", new { name = name, base64 = "" }));
      Assert.Equal("invalid_upload", Error(window, "file.saveUpload", new { name = "b.pdf", base64 = "%%" }));
    }
  }

  [Fact]
  public void ShellOpensOnlyFilesOfTheSharedFolders() {
    string root = NewRoot();
    using (MainWindow window = NewWindow(root)) {
      File.WriteAllText(Path.Combine(root, "secret.txt"), "x");
      // The file exists inside the root but outside the shared folders, so it is still refused.
      Assert.Equal("path_denied", Error(window, "shell.open", new { path = Path.Combine(root, "secret.txt") }));
      // A name that only begins with output does not count as the output folder.
      Assert.Equal("path_denied", Error(window, "shell.reveal", new { path = "outputX/a.txt" }));
      Assert.Equal("path_denied", Error(window, "shell.open", new { path = "output/../secret.txt" }));
      // A missing file inside an allowed folder gives file_missing rather than path_denied.
      Assert.Equal("file_missing", Error(window, "shell.open", new { path = "output/none.pdf" }));
    }
  }
}
