// Stand-in for the WebView2 SDK: hands the page to Debian's Chromium (headless) over the DevTools protocol.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
  // One headless Chromium per user data folder, shared by every environment on that folder as
  // WebView2 shares its browser process, and the one DevTools websocket to it.  Commands are
  // matched to answers by id; events go to the page whose session (or target, frame, download)
  // they name.
  class Browser {
    static readonly Dictionary<string, Task<Browser>> running = new Dictionary<string, Task<Browser>>();
    static readonly List<Process> procs = new List<Process>();
    static bool quitting;

    readonly Process proc;   // null when another program started it
    readonly ClientWebSocket ws = new ClientWebSocket();
    readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending =
      new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
    readonly List<CoreWebView2> pages = new List<CoreWebView2>();
    readonly Dictionary<string, CoreWebView2> downloads = new Dictionary<string, CoreWebView2>(); // guid -> page
    Task sendTail = Task.FromResult(0);
    int lastId;
    bool gone;
    // Downloads land here under their guid until the page's handler has decided.
    public readonly string DownloadDir;

    static Browser() {
      // Chromium must not outlive the program (nor the app domain, as under a test runner).
      EventHandler end = delegate {
        quitting = true;
        lock (procs) foreach (var p in procs) try { p.Kill(); } catch { }
      };
      AppDomain.CurrentDomain.ProcessExit += end;
      AppDomain.CurrentDomain.DomainUnload += end;
    }

    Browser(Process proc, string dataDir) {
      this.proc = proc;
      DownloadDir = Path.Combine(dataDir, "stub-downloads");
    }

    // The running browser for this folder, or a new one when there is none or it has ended.
    public static Task<Browser> Get(string exeDir, string dataDir, string args) {
      lock (running) {
        Task<Browser> t;
        if (!running.TryGetValue(dataDir, out t) || t.IsFaulted || (t.IsCompleted && t.Result.gone))
          running[dataDir] = t = Start(exeDir, dataDir, args);
        return t;
      }
    }

    static async Task<Browser> Start(string exeDir, string dataDir, string args) {
      Directory.CreateDirectory(dataDir);
      // Another program already runs Chromium on this folder: share it, as WebView2 does.
      try {
        var port = File.ReadAllLines(Path.Combine(dataDir, "DevToolsActivePort"));
        return await Connect(null, dataDir, "ws://127.0.0.1:" + port[0] + port[1]);
      } catch { }
      var psi = new ProcessStartInfo(exeDir != null ? Path.Combine(exeDir, "chromium") : "/usr/bin/chromium",
        "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking" +
        " --disable-component-update --disable-sync --remote-debugging-port=0" +
        " \"--user-data-dir=" + dataDir + "\" " + (args ?? "")) {
        UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
      var p = new Process { StartInfo = psi };
      var url = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
      string last = "";
      p.ErrorDataReceived += (s, e) => {
        if (e.Data == null) url.TrySetException(new InvalidOperationException("Chromium ended: " + last));
        else if (e.Data.StartsWith("DevTools listening on ")) url.TrySetResult(e.Data.Substring(22).Trim());
        else last = e.Data;
      };
      p.OutputDataReceived += delegate { };
      lock (procs) { p.Start(); procs.Add(p); }
      p.BeginErrorReadLine(); p.BeginOutputReadLine();
      if (await Task.WhenAny(url.Task, Task.Delay(30000)) != url.Task) {
        try { p.Kill(); } catch { }
        throw new TimeoutException("Chromium did not start: " + last);
      }
      return await Connect(p, dataDir, await url.Task);
    }

    static async Task<Browser> Connect(Process p, string dataDir, string url) {
      var b = new Browser(p, dataDir);
      await b.ws.ConnectAsync(new Uri(url), CancellationToken.None);
      _ = Task.Run(() => b.Receive());
      // window.open shows up as a new target; downloads are reported to this session.
      await b.Send("Target.setDiscoverTargets", new { discover = true });
      await b.Send("Browser.setDownloadBehavior",
        new { behavior = "allowAndName", downloadPath = b.DownloadDir, eventsEnabled = true });
      return b;
    }

    public void Add(CoreWebView2 page) { lock (pages) pages.Add(page); }
    public void Remove(CoreWebView2 page) { lock (pages) pages.Remove(page); }

    public Task<Dictionary<string, object>> Send(string method, object args = null, string session = null) {
      var t = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
      var m = new Dictionary<string, object> { { "method", method }, { "params", args ?? new object() } };
      if (session != null) m["sessionId"] = session;
      lock (pending) {
        if (gone) { t.SetException(new InvalidOperationException("Chromium has ended")); return t.Task; }
        m["id"] = ++lastId; pending[lastId] = t;
        var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(Json.Text(m)));
        // One send at a time, in call order.
        sendTail = sendTail.ContinueWith(_ => ws.SendAsync(bytes, WebSocketMessageType.Text, true,
          CancellationToken.None), TaskScheduler.Default).Unwrap();
      }
      return t.Task;
    }

    async Task Receive() {
      var buf = new byte[1 << 16];
      var msg = new MemoryStream();
      try {
        while (true) {
          var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
          if (r.MessageType == WebSocketMessageType.Close) break;
          msg.Write(buf, 0, r.Count);
          if (!r.EndOfMessage) continue;
          var m = Json.Parse(Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length));
          msg.SetLength(0);
          try { Dispatch(m); } catch (Exception ex) { Trace.WriteLine("WebView2 stand-in: " + ex); }
        }
      } catch (Exception ex) { Trace.WriteLine("WebView2 stand-in: " + ex.Message); }
      Gone();
    }

    void Dispatch(Dictionary<string, object> m) {
      object id;
      if (m.TryGetValue("id", out id)) {
        TaskCompletionSource<Dictionary<string, object>> t;
        lock (pending) { if (!pending.TryGetValue((int)id, out t)) return; pending.Remove((int)id); }
        object err;
        if (m.TryGetValue("error", out err))
          t.SetException(new InvalidOperationException((string)Json.Get(err, "message")));
        else t.SetResult(m["result"] as Dictionary<string, object>);
        return;
      }
      var method = (string)m["method"];
      var p = m["params"] as Dictionary<string, object>;
      object sid;
      m.TryGetValue("sessionId", out sid);
      CoreWebView2 page;
      lock (pages) page = pages.Find(c =>
        sid != null ? c.Sessions.Contains((string)sid) :
        method == "Target.targetCreated" ? c.Target == (string)Json.Get(p, "targetInfo", "openerId") :
        method == "Browser.downloadWillBegin" && c.Frames.Contains((string)p["frameId"]));
      if (method == "Browser.downloadWillBegin" && page != null) downloads[(string)p["guid"]] = page;
      if (method == "Browser.downloadProgress") downloads.TryGetValue((string)p["guid"], out page);
      if (page != null) page.OnEvent(method, p, (string)sid);
    }

    // The socket closed: Chromium has ended (or was killed).  Pending commands fail and every open
    // page hears BrowserProcessExited.
    void Gone() {
      List<TaskCompletionSource<Dictionary<string, object>>> waiting;
      lock (pending) { gone = true; waiting = new List<TaskCompletionSource<Dictionary<string, object>>>(pending.Values); pending.Clear(); }
      foreach (var t in waiting) t.TrySetException(new InvalidOperationException("Chromium has ended"));
      if (proc != null) try { proc.Kill(); } catch { }
      if (quitting) return;
      List<CoreWebView2> open;
      lock (pages) { open = new List<CoreWebView2>(pages); pages.Clear(); }
      foreach (var c in open) c.OnBrowserExited();
    }
  }

  // JSON through JavaScriptSerializer: objects become Dictionary<string, object>.
  static class Json {
    public static string Text(object o) { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(o); }
    public static Dictionary<string, object> Parse(string s) {
      return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(s) as Dictionary<string, object>;
    }
    // Follows keys through nested objects; null when one is missing.
    public static object Get(object o, params string[] keys) {
      foreach (var k in keys) {
        var d = o as Dictionary<string, object>;
        if (d == null || !d.TryGetValue(k, out o)) return null;
      }
      return o;
    }
  }
}
