// Stand-in for the WebView2 SDK: hands the page to Debian's Chromium (headless) over the DevTools protocol.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
  // One page target of the shared Chromium, driven over its own flattened session.  Events come
  // from the socket's thread and are raised on the thread that created the core.
  public class CoreWebView2 {
    const string Binding = "__webview2";
    // window.chrome.webview, registered before any other document script.
    const string Shim = "(()=>{if(window.chrome&&chrome.webview)return;const t=new EventTarget();" +
      "window.chrome=window.chrome||{};chrome.webview={postMessage:m=>" + Binding + "(JSON.stringify(m))," +
      "addEventListener:(n,f,o)=>t.addEventListener(n,f,o),removeEventListener:(n,f,o)=>t.removeEventListener(n,f,o)};" +
      "Object.defineProperty(chrome.webview,'__post',{value:d=>t.dispatchEvent(new MessageEvent('message',{data:d}))})})()";
    static readonly Dictionary<string, string> Mime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
      { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "text/javascript" }, { ".mjs", "text/javascript" },
      { ".css", "text/css" }, { ".json", "application/json" }, { ".svg", "image/svg+xml" }, { ".png", "image/png" },
      { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" }, { ".webp", "image/webp" },
      { ".ico", "image/x-icon" }, { ".wasm", "application/wasm" }, { ".woff", "font/woff" }, { ".woff2", "font/woff2" },
      { ".ttf", "font/ttf" }, { ".otf", "font/otf" }, { ".txt", "text/plain" }, { ".pdf", "application/pdf" },
      { ".xml", "application/xml" }, { ".map", "application/json" },
    };

    readonly Browser browser;
    readonly SynchronizationContext ui;
    Task serial = Task.FromResult(0);   // the event queue outside WinForms
    readonly List<Regex> filters = new List<Regex>();
    readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Download> downloads = new Dictionary<string, Download>();
    // Grown on the socket's thread after creation: the page's frames, and its sessions (the page's
    // own and one per cross-site iframe, whose requests Chromium shows only there).
    internal readonly HashSet<string> Frames = new HashSet<string>(), Sessions = new HashSet<string>();
    internal string Target, Session;
    internal Action<string> Frame;   // screencast frames (base64 JPEG) for the WinForms control
    bool closed;
    // The top-level navigation in flight: its network request id, HTTP status and failure.
    string navId;
    int navStatus;
    bool navFailed;

    class Download { public CoreWebView2DownloadStartingEventArgs Args; public bool Decided, Done; }

    CoreWebView2(Browser browser, SynchronizationContext ui) {
      this.browser = browser; this.ui = ui;
      Settings = new CoreWebView2Settings();
    }

    internal static async Task<CoreWebView2> Create(Browser b, SynchronizationContext ui) {
      var c = new CoreWebView2(b, ui);
      c.Target = (string)(await b.Send("Target.createTarget", new { url = "about:blank", newWindow = true }))["targetId"];
      c.Frames.Add(c.Target);
      c.Session = (string)(await b.Send("Target.attachToTarget", new { targetId = c.Target, flatten = true }))["sessionId"];
      c.Sessions.Add(c.Session);
      b.Add(c);
      await Task.WhenAll(c.Cmd("Page.enable"), c.Cmd("Runtime.enable"), c.Cmd("Network.enable"),
        c.Cmd("Inspector.enable"), c.Cmd("Runtime.addBinding", new { name = Binding }),
        c.Cmd("Page.addScriptToEvaluateOnNewDocument", new { source = Shim }),
        c.Cmd("Emulation.setFocusEmulationEnabled", new { enabled = true }),
        c.Cmd("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true }),
        c.Cmd("Fetch.enable", new { patterns = AllRequests }));
      return c;
    }

    static readonly object[] AllRequests = { new { urlPattern = "*" } };

    internal Task<Dictionary<string, object>> Cmd(string method, object args = null, string session = null) {
      return browser.Send(method, args, session ?? Session);
    }

    public CoreWebView2Settings Settings { get; private set; }
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

    public void Navigate(string uri) { Cmd("Page.navigate", new { url = uri }); }

    public void NavigateToString(string htmlContent) {
      Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));
    }

    public void Reload() { Cmd("Page.reload"); }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
      return (string)(await Cmd("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }))["identifier"];
    }

    // The JSON of the script's value: "null" for undefined, for what JSON cannot show, when it
    // throws, and when no document is there to run it (mid-navigation).
    public async Task<string> ExecuteScriptAsync(string javaScript) {
      try {
        var r = await Cmd("Runtime.evaluate", new { returnByValue = true,
          expression = "(()=>{try{const r=(0,eval)(" + Json.Text(javaScript) +
                       ");return r===undefined?'null':JSON.stringify(r)??'null'}catch(e){return 'null'}})()" });
        return Json.Get(r, "result", "value") as string ?? "null";
      } catch (InvalidOperationException ex) when (ex.Message.Contains("context")) { return "null"; }
    }

    public void PostWebMessageAsJson(string webMessageAsJson) {
      Cmd("Runtime.evaluate", new {
        expression = "window.chrome&&chrome.webview&&chrome.webview.__post&&chrome.webview.__post(" + webMessageAsJson + ")" });
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) {
      var png = Convert.FromBase64String((string)(await Cmd("Page.captureScreenshot", new { format = "png" }))["data"]);
      imageStream.Write(png, 0, png.Length);
    }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) {
      filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
    }

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) {
      hosts[hostName] = folderPath;
    }

    internal void Close() {
      if (closed) return;
      closed = true;
      browser.Remove(this);
      browser.Send("Target.closeTarget", new { targetId = Target });
    }

    // ---- events, from the socket's thread -----------------------------------
    internal void OnEvent(string method, Dictionary<string, object> p, string session) {
      switch (method) {
        case "Fetch.requestPaused": Post(() => OnRequest(p, session)); break;
        // A cross-site iframe (or a worker) waits for us: its requests pass here too.
        case "Target.attachedToTarget":
          var sid = (string)p["sessionId"];
          if ((string)Json.Get(p, "targetInfo", "type") == "iframe") {
            Sessions.Add(sid);
            Cmd("Fetch.enable", new { patterns = AllRequests }, sid);
            Cmd("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true }, sid);
          }
          Cmd("Runtime.runIfWaitingForDebugger", null, sid);
          break;
        case "Runtime.bindingCalled":
          if ((string)p["name"] == Binding)
            Post(() => Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs((string)p["payload"])));
          break;
        case "Network.responseReceived":
          Post(() => { if ((string)p["requestId"] == navId) navStatus = Convert.ToInt32(Json.Get(p, "response", "status")); });
          break;
        case "Network.loadingFailed": Post(() => OnLoadingFailed(p)); break;
        case "Page.frameNavigated": Frames.Add((string)Json.Get(p, "frame", "id")); break;
        case "Page.loadEventFired": Post(() => Completed(!navFailed && navStatus < 400, CoreWebView2WebErrorStatus.Unknown)); break;
        // alert/confirm would stop the page for good with no one to answer them.
        case "Page.javascriptDialogOpening": Cmd("Page.handleJavaScriptDialog", new { accept = true }); break;
        case "Page.screencastFrame":
          Cmd("Page.screencastFrameAck", new { sessionId = p["sessionId"] });
          Post(() => { if (Frame != null) Frame((string)p["data"]); });
          break;
        case "Inspector.targetCrashed":
          Post(() => Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.RenderProcessExited)));
          break;
        case "Browser.downloadWillBegin": Post(() => OnDownload(p)); break;
        case "Browser.downloadProgress": Post(() => OnDownloadProgress(p)); break;
        case "Page.windowOpen": Post(() => OnPopup((string)p["url"])); break;
        // Chromium's own popup window for it.
        case "Target.targetCreated": browser.Send("Target.closeTarget", new { targetId = Json.Get(p, "targetInfo", "targetId") }); break;
      }
    }

    internal void OnBrowserExited() {
      Post(() => Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.BrowserProcessExited)));
    }

    // Runs on the creating thread's context (the pool when it had none).  A handler that throws is
    // only traced, as WebView2 ignores what its handlers return.
    void Post(Action a) {
      SendOrPostCallback run = _ => {
        if (closed) return;
        try { a(); } catch (Exception ex) { Trace.WriteLine("WebView2 stand-in: " + ex); }
      };
      if (ui is WindowsFormsSynchronizationContext) { ui.Post(run, null); return; }
      // Other contexts (or none) may run posts at once on several threads: keep events in order.
      lock (filters) serial = serial.ContinueWith(_ => {
        var done = new TaskCompletionSource<bool>();
        (ui ?? new SynchronizationContext()).Post(x => { try { run(x); } finally { done.SetResult(true); } }, null);
        return done.Task;
      }, TaskScheduler.Default).Unwrap();
    }

    void Raise<T>(EventHandler<T> handler, T e) { if (handler != null) handler(this, e); }

    // Every request stops here: a filter match asks WebResourceRequested, then a mapped virtual
    // host answers from its folder, and the rest goes on to the network.
    void OnRequest(Dictionary<string, object> p, string session) {
      var id = p["requestId"];
      var url = (string)Json.Get(p, "request", "url");
      CoreWebView2WebResourceResponse r = null;
      var cancel = false;
      try {
        if ((string)p["resourceType"] == "Document" && (string)p["frameId"] == Target) {
          navId = Json.Get(p, "networkId") as string; navStatus = 0; navFailed = false;
          var n = new CoreWebView2NavigationStartingEventArgs(url);
          Raise(NavigationStarting, n);
          if (cancel = n.Cancel) return;
        }
        if (filters.Exists(f => f.IsMatch(url))) {
          var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(url));
          Raise(WebResourceRequested, e);
          r = e.Response;
        }
        if (r == null) r = FromFolder(url);
      } finally {
        if (cancel) Cmd("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }, session);
        else if (r == null) Cmd("Fetch.continueRequest", new { requestId = id }, session);
        else Task.Run(() => Fulfill(id, r, session));
      }
    }

    CoreWebView2WebResourceResponse FromFolder(string url) {
      Uri u; string dir;
      if (!Uri.TryCreate(url, UriKind.Absolute, out u) || !hosts.TryGetValue(u.Host, out dir)) return null;
      var path = Path.Combine(dir, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
      if (!File.Exists(path))
        return new CoreWebView2WebResourceResponse { StatusCode = 404, ReasonPhrase = "Not Found", Headers = "" };
      string type;
      return new CoreWebView2WebResourceResponse { Content = File.OpenRead(path), StatusCode = 200, ReasonPhrase = "OK",
        Headers = "Content-Type: " + (Mime.TryGetValue(Path.GetExtension(path), out type) ? type : "application/octet-stream") };
    }

    void Fulfill(object id, CoreWebView2WebResourceResponse r, string session) {
      try {
        var body = new MemoryStream();
        if (r.Content != null) using (r.Content) r.Content.CopyTo(body);
        var headers = new List<object>();
        foreach (var line in (r.Headers ?? "").Split('\n')) {
          var i = line.IndexOf(':');
          if (i > 0) headers.Add(new { name = line.Substring(0, i).Trim(), value = line.Substring(i + 1).Trim() });
        }
        var a = new Dictionary<string, object> { { "requestId", id }, { "responseCode", r.StatusCode },
          { "responseHeaders", headers }, { "body", Convert.ToBase64String(body.GetBuffer(), 0, (int)body.Length) } };
        if (!string.IsNullOrEmpty(r.ReasonPhrase)) a["responsePhrase"] = r.ReasonPhrase;
        Cmd("Fetch.fulfillRequest", a, session);
      } catch (Exception ex) {
        Trace.WriteLine("WebView2 stand-in: " + ex.Message);
        Cmd("Fetch.failRequest", new { requestId = id, errorReason = "Failed" }, session);
      }
    }

    void OnLoadingFailed(Dictionary<string, object> p) {
      if ((string)p["requestId"] != navId) return;
      navFailed = true;
      // An aborted navigation (cancelled, replaced, turned download) loads nothing, so it ends here;
      // any other failure ends with the load of Chromium's error page.
      if ((string)p["errorText"] == "net::ERR_ABORTED") Completed(false, CoreWebView2WebErrorStatus.OperationCanceled);
    }

    void Completed(bool ok, CoreWebView2WebErrorStatus status) {
      navId = null; navStatus = 0; navFailed = false;
      Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(ok, status));
    }

    // Chromium saves the file under its guid in the browser's download folder; once the handler
    // (and its deferral) has decided and the file is complete, it moves to ResultFilePath.
    void OnDownload(Dictionary<string, object> p) {
      var guid = (string)p["guid"];
      var d = downloads[guid] = new Download { Args = new CoreWebView2DownloadStartingEventArgs(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", (string)p["suggestedFilename"])) };
      Raise(DownloadStarting, d.Args);
      CoreWebView2Deferral.After(d.Args.Deferral, () => Post(() => { d.Decided = true; Finish(guid, d); }));
    }

    void OnDownloadProgress(Dictionary<string, object> p) {
      var guid = (string)p["guid"];
      Download d;
      if (!downloads.TryGetValue(guid, out d)) return;
      var state = (string)p["state"];
      if (state == "canceled") downloads.Remove(guid);
      else if (state == "completed") { d.Done = true; Finish(guid, d); }
    }

    void Finish(string guid, Download d) {
      if (!d.Decided || !downloads.ContainsKey(guid)) return;
      var tmp = Path.Combine(browser.DownloadDir, guid);
      if (d.Args.Cancel) {
        downloads.Remove(guid);
        if (d.Done) File.Delete(tmp); else browser.Send("Browser.cancelDownload", new { guid });
      } else if (d.Done) {
        downloads.Remove(guid);
        Directory.CreateDirectory(Path.GetDirectoryName(d.Args.ResultFilePath));
        File.Copy(tmp, d.Args.ResultFilePath, true);
        File.Delete(tmp);
      }
    }

    // A core the handler hands over is sent to the address (Chromium's own popup is closed).
    void OnPopup(string url) {
      var e = new CoreWebView2NewWindowRequestedEventArgs(url);
      Raise(NewWindowRequested, e);
      CoreWebView2Deferral.After(e.Deferral, () => Post(() => { if (e.NewWindow != null) e.NewWindow.Navigate(e.Uri); }));
    }
  }

  public class CoreWebView2Controller {
    Rectangle bounds;

    internal CoreWebView2Controller(CoreWebView2 core) { CoreWebView2 = core; IsVisible = true; }

    public CoreWebView2 CoreWebView2 { get; private set; }
    public bool IsVisible { get; set; }

    // The page's viewport follows the bounds' size.
    public Rectangle Bounds {
      get { return bounds; }
      set {
        bounds = value;
        CoreWebView2.Cmd("Emulation.setDeviceMetricsOverride",
          new { width = value.Width, height = value.Height, deviceScaleFactor = 1, mobile = false });
      }
    }

    public void NotifyParentWindowPositionChanged() { }

    public void Close() { CoreWebView2.Close(); }
  }

  // Kept as set; Chromium has no counterpart for them here.
  public class CoreWebView2Settings {
    internal CoreWebView2Settings() {
      AreDevToolsEnabled = IsStatusBarEnabled = AreBrowserAcceleratorKeysEnabled = IsZoomControlEnabled = true;
    }
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
  }

  public class CoreWebView2Deferral {
    Action then;
    bool done;

    public void Complete() {
      Action a;
      lock (this) { if (done) return; done = true; a = then; }
      if (a != null) a();
    }

    // Runs a now when no deferral was taken or it is already complete, else when it completes.
    internal static void After(CoreWebView2Deferral d, Action a) {
      if (d != null) lock (d) if (!d.done) { d.then = a; return; }
      a();
    }
  }
}
