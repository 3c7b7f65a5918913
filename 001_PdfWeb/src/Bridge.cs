using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;

namespace PdfWeb {
  // The page <-> Windows shell bridge: saving back to the same file, the
  // Explorer save dialog and remembered folders.
  //
  //   https://app.pdf.example/index.html    PDF app shell  (file tree)
  //   https://file.pdfweb.example/<t>/<n>   the currently open document
  partial class Bridge {
    public const string SiteHost = "site.pdfweb.example";
    public const string FileHost = "file.pdfweb.example";
    public const string AppHost = "app.pdf.example";
    // The loaded URL never changes; opening a file swaps document resources
    // at file.pdfweb.example.  PDFWEB_URL overrides it, e.g. for tests.
    public static string StartUrl {
      get { return Environment.GetEnvironmentVariable("PDFWEB_URL")
                   ?? Info.Site; } }
    public static bool TestMode;     // hidden verification switch

    // token -> real path.  One token per open, so the URL never exposes the
    // real directory and two opens of the same name stay distinct.
    readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
    // The open document keeps the folder it had, so track the latest too.
    public string LastFile;
    static string lastDir;
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
    readonly CoreWebView2 core;
    readonly CoreWebView2Environment env;
    readonly Control ui;
    readonly List<string> launchFiles;
    readonly bool afterUpdate;

    public Func<string, bool, string[]> AutoPick;
    public string AutoSaveDir;

    public event Action<string> Message;
    public event Action<string> TitleChanged;                       // page's own title
    public event Action<Dictionary<string, object>> IconsChanged;   // {16:"data:..",32:"data:.."}
    public event Action<string, string> ThemeChanged;              // page bg, toolbar fg (CSS)

    public Bridge(CoreWebView2 core, CoreWebView2Environment env, Control ui, List<string> files) {
      this.core = core; this.env = env; this.ui = ui;
      launchFiles = new List<string>(files);
      afterUpdate = AfterUpdate && launchFiles.Count == 0;
      AfterUpdate = false;
    }
    // Handed to the page on startup; AfterUpdate marks the first run after an update.
    public string UpdDraft;
    public static bool AfterUpdate;
    public bool PageReady;       // set once its bridge is up
    public bool NoticeSent;      // the update toast has been sent

    // The WebView2 profile lives in the data folder (a temp folder in test mode).
    public static Task<CoreWebView2Environment> CreateEnv() {
      var o = new CoreWebView2EnvironmentOptions(
        // Keep the helper out of the shared native window-occlusion calculators
        // used by the outer WebView (a known WebView2 crash path on display
        // changes / GPU resets).
        "--disable-features=CalculateNativeWinOcclusion");
      return CoreWebView2Environment.CreateAsync(
        null, TestMode ? Path.Combine(Path.GetTempPath(), Info.Key + "-test", "WebView2") : Path.Combine(Info.DataDir, "WebView2"), o);
    }

    public async Task Start(bool devTools, bool navigate = true) {
      var s = core.Settings;
      s.AreDevToolsEnabled = devTools;
      s.IsStatusBarEnabled = false;
      s.AreBrowserAcceleratorKeysEnabled = true;
      s.IsZoomControlEnabled = true;

      // Document and font requests on the file host are answered by OnResource.
      core.AddWebResourceRequestedFilter("https://file.pdfweb.example/*", CoreWebView2WebResourceContext.All);

      // The app shell is served from the local web folder.
      var webDir = WebFolder.Dir;
      core.SetVirtualHostNameToFolderMapping(AppHost, webDir,
        CoreWebView2HostResourceAccessKind.Allow);

      // Every other request passes OnResource too, which refuses foreign hosts.
      core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);

      // Startup settings for the page: app name, font base, whether files were
      // passed on launch, and the update state.
      await core.AddScriptToExecuteOnDocumentCreatedAsync(
        "window.PDFWEB_LITE={name:" + json.Serialize(Info.AppName) +
        ",fonts:'https://file.pdfweb.example/__fonts/'" +
        ",launched:" + (launchFiles.Count > 0 ? "true" : "false") +
        ",afterUpdate:" + (afterUpdate ? "true" : "false") +
        ",updDraft:" + json.Serialize(UpdDraft ?? "") + "};");

      core.WebResourceRequested += OnResource;
      core.WebMessageReceived   += OnMessage;
      core.DownloadStarting     += OnDownload;
      // Outside links go to the browser; window.open gets a new app window.
      core.NewWindowRequested   += (o, e) => {
        if (OpenOutside(e.Uri)) { e.Handled = true; return; }
        if (ui is AppForm) {
          // The page must get a working window.opener.  Keep the deferral
          // open until the child core is wired into the Bridge.
          var def = e.GetDeferral();
          new AppForm(new List<string>(), env, e, def).Show();
        }
      };
      core.NavigationStarting   += (o, e) => {
        if (OpenOutside(e.Uri)) e.Cancel = true;
      };
      core.NavigationCompleted  += (o, e) => {
        // An unreachable virtual document host still needs a clear fallback.
        if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
          core.NavigateToString(MissingPage());
      };

      await core.AddScriptToExecuteOnDocumentCreatedAsync(ReadResource("bridge.js"));
      if (navigate) core.Navigate(StartUrl);
    }

    static string ReadResource(string name) {
      using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
      using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
    }
    // Shown when a navigation fails, e.g. when the web folder is missing.
    static string MissingPage() {
      return "<!doctype html><meta charset=utf-8><title>가벼운 PDF</title>"
           + "<body style=\"font:15px 'Malgun Gothic',sans-serif;padding:40px\"><h2>가벼운 PDF 화면 파일을 찾지 못했습니다</h2>"
           + "<p>설치 파일로 다시 설치해 주세요.</p>";
    }
    static string OfflinePage(string why) {
      return "<!doctype html><meta charset=utf-8><title>가벼운 PDF</title>"
           + "<body style=\"font:15px 'Malgun Gothic',sans-serif;background:#f5f6f8;color:#1d1d1f;"
           + "display:grid;place-items:center;height:90vh;margin:0\">"
           + "<div style=\"background:#fff;border-radius:12px;padding:28px 32px;max-width:440px;"
           + "box-shadow:0 1px 3px rgba(0,0,0,.08)\"><h2 style=\"margin:0 0 10px;font-size:19px\">"
           + "PDF웹 화면을 받지 못했습니다</h2>"
           + "<p style=\"margin:0 0 6px;line-height:1.6\">PDF웹 화면은 처음 한 번 site.pdfweb.example 에서 "
           + "받아야 합니다. 인터넷 연결을 확인한 뒤 다시 열어 주세요. 한 번 받은 뒤에는 인터넷 없이도 쓸 수 있습니다.</p>"
           + "<p style=\"margin:0 0 18px;color:#6e6e73;font-size:13px\">PDF 파일은 인터넷으로 "
           + "보내지 않습니다. (" + WebUtility.HtmlEncode(why) + ")</p>"
           + "<a href=\"" + StartUrl + "\" style=\"display:inline-block;background:#0a66d8;color:#fff;"
           + "text-decoration:none;padding:9px 18px;border-radius:8px\">다시 열기</a>"
           + "</div>";
    }

    static readonly Dictionary<string, string> Mime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
      { ".pdf", "application/pdf" },
      { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
      { ".gif", "image/gif" }, { ".bmp", "image/bmp" }, { ".webp", "image/webp" },
      { ".tif", "image/tiff" }, { ".tiff", "image/tiff" }, { ".heic", "image/heic" },
      { ".heif", "image/heif" },
      { ".hwp", "application/x-hwp" }, { ".hwpx", "application/hwp+zip" },
      { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
      { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
      { ".xls", "application/vnd.ms-excel" }, { ".csv", "text/csv" },
      { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
      { ".epub", "application/epub+zip" },
      { ".html", "text/html" }, { ".htm", "text/html" }, { ".xhtml", "application/xhtml+xml" },
      { ".txt", "text/plain" }, { ".md", "text/markdown" },
    };

    void OnResource(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
      Uri u; if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out u)) return;
      if (u.Host != FileHost && u.Host != AppHost) {
        // A document request can never reach the site or anywhere else.
        e.Response = env.CreateWebResourceResponse(null, 403, "Offline", "");
        return;
      }
      if (u.Host == FileHost) {
        var seg = u.AbsolutePath.Trim('/').Split('/');
        string path;
        if (seg.Length == 2 && seg[0] == "__fonts" &&
            (seg[1] == "malgun.ttf" || seg[1] == "malgunbd.ttf")) {
          path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), seg[1]);
          if (!File.Exists(path)) {
            e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: *");
            return;
          }
          e.Response = env.CreateWebResourceResponse(
            new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
            200, "OK", "Content-Type: font/ttf\r\nAccess-Control-Allow-Origin: *\r\nCache-Control: max-age=86400");
          return;
        }
        if (seg.Length < 1 || !tokens.TryGetValue(seg[0], out path)) {
          e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: *");
          return;
        }
        try {
          var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
          // No-store: the same token URL is replaced when another file opens
          // and when the user saves edits back to the same path.
          e.Response = env.CreateWebResourceResponse(fs, 200, "OK",
            "Content-Type: " + MimeOf(path) + "\r\nAccess-Control-Allow-Origin: *\r\nCache-Control: no-store");
        } catch (Exception ex) {
          e.Response = env.CreateWebResourceResponse(null, 403, ex.GetType().Name, "Access-Control-Allow-Origin: *");
        }
      }
    }

    // ---- host -> page -----------------------------------------------------
    object FileInfoFor(string path) {
      // Always a fresh token, so two opens of the same file stay distinct.
      var tok = Guid.NewGuid().ToString("N");
      tokens[tok] = path;
      if (!Handed(path)) try { Directory.CreateDirectory(Info.DataDir); File.AppendAllText(HandedFile, path + "\r\n", Encoding.UTF8); } catch { }
      var fi = new FileInfo(path);
      long mtime = (long)(fi.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
      return new Dictionary<string, object> {
        { "url",  "https://" + Bridge.FileHost + "/" + tok + "/" + Uri.EscapeDataString(fi.Name) },
        { "name", fi.Name },
        { "type", MimeOf(path) },
        { "mtime", mtime },
        { "path", path },
      };
    }

    // Every path handed to the page, kept in the data folder: openPath reopens only these, so a
    // recent list still works after a restart.
    static string HandedFile { get { return Path.Combine(Info.DataDir, "handed-files.txt"); } }
    static bool Handed(string path) {
      try { return Array.IndexOf(File.ReadAllLines(HandedFile, Encoding.UTF8), path) >= 0; } catch { return false; }
    }

    void Post(string type, IEnumerable<string> paths, object id = null) {
      var files = new List<object>();
      foreach (var p in paths) files.Add(FileInfoFor(p));
      var m = new Dictionary<string, object> { { "t", type }, { "files", files } };
      if (id != null) m["id"] = id;
      core.PostWebMessageAsJson(json.Serialize(m));
    }

    public void OpenFiles(IEnumerable<string> paths) { Post("open", paths, null); }

    public void PostJson(Dictionary<string, object> d) {
      try { core.PostWebMessageAsJson(json.Serialize(d)); } catch { }
    }

    // ---- page -> host (and answers to those requests) ---------------------
    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
      Dictionary<string, object> m;
      try { m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
      catch { return; }
      if (m == null) return;
      object t; if (!m.TryGetValue("t", out t)) return;
      switch ((string)t) {
        case "ready":
          // The page's bridge is up: hand over the files given on launch once.
          PageReady = true;
          NoticeSent = false;
          try { ui.BeginInvoke(new Action(Updater.TryShow)); } catch { }
          if (launchFiles.Count > 0) {
            LastFile = launchFiles[0];
            OpenFiles(launchFiles);
            launchFiles.Clear();
          }
          break;
        case "report": {
          // In C# so an unreachable report endpoint cannot disturb a document.
          object rb, rid;
          m.TryGetValue("body", out rb); m.TryGetValue("id", out rid);
          Task.Run(() => {
            bool ok = false; int code = 0;
            try {
              var rep = json.Deserialize<Dictionary<string, object>>(rb as string ?? "{}")
                        ?? new Dictionary<string, object>();
              rep["version"] = WebFolder.Version;
              rep["kind"] = "desktop";
              ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
              using (var ws = new WebClient()) {
                ws.Encoding = Encoding.UTF8;
                ws.Headers[HttpRequestHeader.ContentType] = "application/json";
                ws.Headers[HttpRequestHeader.UserAgent] = Info.Key + "/" + WebFolder.Version;
                ws.UploadString(
                  Environment.GetEnvironmentVariable("GABYEOUN_REPORT_URL")
                    ?? "https://site.pdfweb.example/api/report",
                  json.Serialize(rep));
              }
              ok = true; code = 200;
            } catch (WebException wx) {
              var hr = wx.Response as HttpWebResponse;
              code = hr != null ? (int)hr.StatusCode : 0;
            } catch { }
            try { ui.BeginInvoke(new Action(() =>
              PostJson(new Dictionary<string, object> {
                { "t", "reported" }, { "id", rid }, { "ok", ok }, { "code", code } }))); }
            catch { }
          });
          break;
        }
        case "pick": {
          object acc, mul, pid;
          m.TryGetValue("accept", out acc);
          m.TryGetValue("multiple", out mul);
          m.TryGetValue("id", out pid);
          string accept = acc as string ?? "";
          bool multi = mul is bool && (bool)mul;
          ui.BeginInvoke(new Action(() => {
            var files = AutoPick != null ? AutoPick(accept, multi) : ShowOpen(accept, multi);
            if (files != null && files.Length > 0) {
              LastFile = files[0];
              Post("picked", files, pid);
            } else if (pid != null) Post("picked", new string[0], pid);
          }));
          break;
        }
        case "savepick": {
          // Native Save As.  The page gets back a token URL for the chosen
          // path, so later saves go straight back to that file.
          object nm, acc, pid;
          m.TryGetValue("name", out nm);
          m.TryGetValue("accept", out acc);
          m.TryGetValue("id", out pid);
          string name = nm as string ?? "";
          string accept = acc as string ?? "";
          ui.BeginInvoke(new Action(() => {
            string path = null;
            if (AutoSaveDir != null)
              path = Path.Combine(AutoSaveDir, name.Length > 0 ? name : "문서");
            else using (var dlg = new SaveFileDialog()) {
              dlg.Title = "다른 이름으로 저장";
              dlg.FileName = name;
              dlg.OverwritePrompt = true;
              string curDir = LastFile != null && File.Exists(LastFile)
                              ? Path.GetDirectoryName(LastFile) : null;
              string nameExt = Path.GetExtension(name);
              string filter = accept.Length > 0 ? FilterOf(accept)
                : (nameExt.Length > 1 ? nameExt.Substring(1).ToUpperInvariant() + " 파일 (*" + nameExt + ")|*" + nameExt + "|" : "")
                  + "모든 파일 (*.*)|*.*";
              string dir = curDir ?? lastDir ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
              bool shell = false;
              try {
                path = ShellSave(ui.FindForm().Handle, "다른 이름으로 저장", dir,
                                 Path.GetFileName(name), filter, nameExt);
                shell = true;
              } catch (Exception) { }
              if (!shell) {
                if (curDir != null && name.Length > 0) dlg.FileName = Path.Combine(curDir, Path.GetFileName(name));
                dlg.Filter = filter;
                dlg.InitialDirectory = dir;
                if (dlg.ShowDialog(ui.FindForm()) == DialogResult.OK) path = dlg.FileName;
              }
              if (path != null) lastDir = Path.GetDirectoryName(path);
            }
            var r = new Dictionary<string, object> { { "t", "savepicked" }, { "id", pid } };
            if (path != null) { LastFile = path; r["file"] = FileInfoFor(path); }
            PostJson(r);
          }));
          break;
        }
        case "openPath": {
          // The page asks for a path this program handed it before.  Open exactly
          // that file — never silently substitute the last document.
          object pth; m.TryGetValue("path", out pth);
          string p = pth as string ?? "";
          if (p.Length > 0 && File.Exists(p) && Handed(p)) { LastFile = p; OpenFiles(new[] { p }); }
          else PostJson(new Dictionary<string, object> { { "t", "openFail" }, { "path", p } });
          break;
        }
        case "write":
          // The page saves edits back to whatever path the token names.  The
          // token is the only thing the page could have obtained from us, so
          // this never strays outside a file the user actually opened.
          WriteBack(m);
          break;
        case "upd": {
          object a; m.TryGetValue("a", out a);
          string act = a as string ?? "";
          ui.BeginInvoke(new Action(() => Updater.Choose(act)));
          break;
        }
        case "title": {
          object n; m.TryGetValue("name", out n);
          string s = n as string ?? "";
          if (TitleChanged != null && s.Length > 0) TitleChanged(s);
          break;
        }
        case "icons": {
          // Window icons as PNG data URLs, applied by the form.
          object o; m.TryGetValue("icons", out o);
          var d = o as Dictionary<string, object>;
          if (IconsChanged != null && d != null) IconsChanged(d);
          break;
        }
        case "theme": {
          object bg; m.TryGetValue("bg", out bg);
          object fg; m.TryGetValue("fg", out fg);
          // Page background and toolbar text colour (CSS).
          if (ThemeChanged != null)
            ThemeChanged(bg as string ?? "", fg as string ?? "");
          break;
        }
      }
      if (Message != null) Message((string)t);
    }

    // Rewrite a token-addressed resource in place.  The token is the only
    // authorization needed: it was minted by this process for one user-opened
    // path, and the resource filter never answers for anything else.
    void WriteBack(Dictionary<string, object> m) {
      object id, u, d;
      m.TryGetValue("id", out id);
      m.TryGetValue("url", out u);
      m.TryGetValue("data", out d);
      string err = null;
      string p = null;
      try {
        Uri uri;
        if (!Uri.TryCreate(u as string ?? "", UriKind.Absolute, out uri) || uri.Host != Bridge.FileHost)
          throw new InvalidOperationException("잘못된 파일 주소");
        var seg = uri.AbsolutePath.Trim('/').Split('/');
        if (seg.Length < 1 || !tokens.TryGetValue(seg[0], out p))
          throw new InvalidOperationException("이 프로그램이 연 파일이 아닙니다");
        var bytes = Convert.FromBase64String(d as string ?? "");
        // Write beside the target first: delete-then-write risks losing the
        // file if the write then fails.  Rename replaces in one step.
        string tmp = p + ".~" + Guid.NewGuid().ToString("N").Substring(0, 8);
        File.WriteAllBytes(tmp, bytes);
        try {
          if (File.Exists(p)) File.Replace(tmp, p, null, true);
          else File.Move(tmp, p);
        } catch {
          try { File.Delete(tmp); } catch { }
          throw;
        }
      } catch (IOException ex) {
        // The page turns this into a real `NoModificationAllowedError`, so its
        // existing handling names the reason and offers “다른 이름으로 저장”.
        err = "NoModificationAllowedError: file is in use — " + ex.Message;
      } catch (Exception ex) {
        err = ex.Message;
      }
      core.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object> {
        { "t", "written" }, { "id", id }, { "ok", err == null }, { "err", err }
      }));
    }

    // A Windows open dialog filtered by the same accept list the page uses.
    string[] ShowOpen(string accept, bool multi) {
      using (var dlg = new OpenFileDialog()) {
        dlg.Title = "파일 열기";
        dlg.Multiselect = multi;
        dlg.Filter = FilterOf(accept);
        if (lastDir != null) dlg.InitialDirectory = lastDir;
        if (dlg.ShowDialog(ui.FindForm()) != DialogResult.OK) return null;
        lastDir = Path.GetDirectoryName(dlg.FileName);
        return dlg.FileNames;
      }
    }

    // Native Save dialog for anchor/blob downloads (<a download>, open HTML, etc.).
    void OnDownload(object sender, CoreWebView2DownloadStartingEventArgs e) {
      var def = e.GetDeferral();
      ui.BeginInvoke(new Action(() => {
        try {
          string suggest = Path.GetFileName(e.ResultFilePath);
          if (AutoSaveDir != null) {
            e.ResultFilePath = Path.Combine(AutoSaveDir, suggest);
            e.Handled = true;
            PostJson(new Dictionary<string, object> { { "t", "saved" }, { "path", e.ResultFilePath }, { "name", suggest } });
            return;
          }
          using (var dlg = new SaveFileDialog()) {
            dlg.Title = "저장";
            dlg.FileName = suggest;
            dlg.OverwritePrompt = true;
            string ext = Path.GetExtension(suggest);
            dlg.Filter = (ext.Length > 1 ? ext.Substring(1).ToUpperInvariant() + " 파일 (*" + ext + ")|*" + ext + "|" : "")
                         + "모든 파일 (*.*)|*.*";
            dlg.InitialDirectory = lastDir ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (dlg.ShowDialog(ui.FindForm()) == DialogResult.OK) {
              e.ResultFilePath = dlg.FileName;
              e.Handled = true;
              lastDir = Path.GetDirectoryName(dlg.FileName);
              if (Array.IndexOf(Info.Exts, Path.GetExtension(dlg.FileName).ToLowerInvariant()) >= 0)
                LastFile = dlg.FileName;
              PostJson(new Dictionary<string, object> { { "t", "saved" }, { "path", dlg.FileName }, { "name", Path.GetFileName(dlg.FileName) } });
            } else {
              e.Cancel = true;
            }
          }
        } finally {
          def.Complete();
        }
      }));
    }

    // Anything that is not one of our document file URLs belongs to a browser.
    // Empty URIs appear for blob/data helper navigation; leave those alone.
    static bool OpenOutside(string uri) {
      Uri u; if (string.IsNullOrEmpty(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out u)) return false;
      if (u.Scheme == "about" || u.Scheme == "blob" || u.Scheme == "data") return false;
      if (u.Host == FileHost || u.Host == AppHost) return false;   // serve local helpers
      var site = new Uri(StartUrl);
      if (u.Host == site.Host) return false;                       // serve the configured site
      if (!uri.StartsWith("https://") && !uri.StartsWith("http://")
          && !uri.StartsWith("mailto:")) return true;              // not ours at all
      try { System.Diagnostics.Process.Start(uri); } catch { }     // hand off to a browser
      return true;
    }

    // The Windows common save dialog (Explorer), via COM.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string path,
      IntPtr pbc, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FilterSpec {
      [MarshalAs(UnmanagedType.LPWStr)] public string Name;
      [MarshalAs(UnmanagedType.LPWStr)] public string Spec;
    }

    [ComImport, Guid("84bccd23-5fde-4cdb-aea4-af64b83d78ab"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileSaveDialog {
      [PreserveSig] int Show(IntPtr parent);
      void SetFileTypes(uint n, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] specs);
      void SetFileTypeIndex(uint i); void GetFileTypeIndex(out uint i);
      void Advise(IntPtr sink, out uint cookie); void Unadvise(uint cookie);
      void SetOptions(uint fos); void GetOptions(out uint fos);
      void SetDefaultFolder(IShellItem psi); void SetFolder(IShellItem psi);
      void GetFolder(out IShellItem psi); void GetCurrentSelection(out IShellItem psi);
      void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
      void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
      void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
      void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string t);
      void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string t);
      void GetResult(out IShellItem psi);
      void AddPlace(IShellItem psi, int fdap);
      void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem {
      void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
      void GetParent(out IShellItem ppsi);
      void GetDisplayName(uint sigdn, out IntPtr name);
      void GetAttributes(uint mask, out uint attrs);
      void Compare(IShellItem psi, uint hint, out int order);
    }

    [ComImport, Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B")]
    class FileSaveDialogCo { }

    // Returns the chosen path, null if the user cancelled, and throws when the
    // surface is unavailable so the caller can fall back to the classic dialog.
    static string ShellSave(IntPtr owner, string title, string folder, string name,
                            string filter, string ext) {
      var dlg = (IFileSaveDialog)new FileSaveDialogCo();
      try {
        var parts = filter.Split('|');
        var specs = new List<FilterSpec>();
        for (int i = 0; i + 1 < parts.Length; i += 2)
          if (parts[i].Length > 0) specs.Add(new FilterSpec { Name = parts[i], Spec = parts[i + 1] });
        if (specs.Count > 0) dlg.SetFileTypes((uint)specs.Count, specs.ToArray());
        uint fos; dlg.GetOptions(out fos);
        // FOS_OVERWRITEPROMPT | FOS_NOREADONLYRETURN | FOS_STRICTFILETYPES | FOS_FORCEFILESYSTEM
        dlg.SetOptions(fos | 0x02u | 0x08u | 0x40u | 0x800u);
        dlg.SetTitle(title);
        if (ext.Length > 1) dlg.SetDefaultExtension(ext.Substring(1));
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) {
          var iid = typeof(IShellItem).GUID;
          IShellItem item;
          SHCreateItemFromParsingName(folder, IntPtr.Zero, ref iid, out item);
          dlg.SetFolder(item);
        }
        dlg.SetFileName(name);
        int hr = dlg.Show(owner);
        if (hr == unchecked((int)0x800704C7)) return null;   // ERROR_CANCELLED
        if (hr != 0) Marshal.ThrowExceptionForHR(hr);
        IShellItem res; dlg.GetResult(out res);
        IntPtr p;
        res.GetDisplayName(0x80058000u /* SIGDN_FILESYSPATH */, out p);
        try { return Marshal.PtrToStringUni(p); }
        finally { Marshal.FreeCoTaskMem(p); }
      } finally { Marshal.ReleaseComObject(dlg); }
    }

    static string FilterOf(string accept) {
      // Only real document extensions and wildcards.  MIME tokens such as
      // "application/msword" are advice for an upload form, not file
      // patterns — emitting "*application/msword" into OFN_FILETYPES would
      // make the native dialog fail to parse the whole type list and leave
      // the picker unusable.
      var exts = new List<string>();
      foreach (var t in accept.Split(',')) {
        var x = t.Trim().ToLowerInvariant();
        if (x.StartsWith(".")) exts.Add("*" + x);
        else if (x == "application/pdf") exts.Add("*.pdf");
        else if (x == "image/*") { exts.Add("*.png"); exts.Add("*.jpg"); exts.Add("*.jpeg"); exts.Add("*.gif"); exts.Add("*.bmp"); exts.Add("*.webp"); exts.Add("*.tif"); exts.Add("*.tiff"); }
      }
      var uniq = new List<string>();
      foreach (var x in exts) if (!uniq.Contains(x)) uniq.Add(x);
      if (uniq.Count == 0) return "모든 파일 (*.*)|*.*";
      string label = (uniq.Count == 1 && uniq[0] == "*.pdf") ? "PDF 파일" : "열 수 있는 파일";
      return label + " (" + string.Join(", ", uniq) + ")|" + string.Join(";", uniq)
             + "|모든 파일 (*.*)|*.*";
    }

    static string MimeOf(string path) {
      string m;
      return Mime.TryGetValue(Path.GetExtension(path), out m) ? m : "application/octet-stream";
    }
  }
}
