/*
 * Runs Updater and WebFolder end to end against a local HttpListener site. Each test publishes a
 * manifest (latest.json) and files in the site's dictionary, calls Check, Choose and ApplyOnExit,
 * and then inspects the downloaded files, the dry-run log and WebFolder's pick. The constructor
 * points the update environment variables at the test folder and the site, and clears both
 * classes' static state. Dispose undoes this and puts back WebFolder's fields saved at
 * construction, so later tests still find the page beside the tests. Every request path is logged
 * in hits and report bodies in reports, so tests can count downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace PdfWeb.Tests {
  // Update and report jobs against an in-test site on 127.0.0.1; update files live in GABYEOUN_UPDATE_TESTDIR.
  public class UpdateTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own update folder.
    /// </summary>
    readonly string dir = Ui.Dir("upd");
    readonly HttpListener site = new HttpListener();
    /// <summary>
    /// Keyed by path without the leading slash; a name that is missing is answered with 404.
    /// </summary>
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    /// <summary>
    /// Both lists are filled on the listener's task and read on the test thread, so writes take the
    /// lock on hits.
    /// </summary>
    readonly List<string> hits = new List<string>(), reports = new List<string>();
    readonly string url;
    /// <summary>
    /// Taken before Reset clears the fields, and put back by index in Dispose.
    /// </summary>
    readonly object[] was = Fields(typeof(WebFolder)).Select(f => f.GetValue(null)).ToArray();   // other tests' pick

    public UpdateTests() {
      Environment.SetEnvironmentVariable("GABYEOUN_UPDATE_TESTDIR", dir);
      // ApplyOnExit records its steps in dry.txt, which Dry reads back; later calls append, hence
      // the EndsWith check in the installer test.
      Environment.SetEnvironmentVariable("GABYEOUN_UPDATE_DRYRUN", Path.Combine(dir, "dry.txt"));
      Reset();
      // Port 0 lets the system choose a free loopback port, and the listener is stopped at once so
      // HttpListener can bind that same port.
      var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
      url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/"; l.Stop();
      Environment.SetEnvironmentVariable("GABYEOUN_UPDATE_URL", url + "latest.json");
      Environment.SetEnvironmentVariable("GABYEOUN_REPORT_URL", url + "api/report");
      site.Prefixes.Add(url); site.Start();
      // Serves one request at a time: api/report bodies are stored and answered with {"ok":true},
      // and other paths come from files.
      Task.Run(async () => {
        while (site.IsListening) {
          var c = await site.GetContextAsync();
          string p = c.Request.Url.AbsolutePath.Substring(1);
          byte[] b;
          lock (hits) hits.Add(p);
          if (p == "api/report") {
            using (var r = new StreamReader(c.Request.InputStream)) lock (hits) reports.Add(r.ReadToEnd());
            b = Encoding.UTF8.GetBytes("{\"ok\":true}");
          } else if (!files.TryGetValue(p, out b)) c.Response.StatusCode = 404;
          // TryGetValue leaves b null on a miss, so a 404 has an empty body.
          if (b != null) c.Response.OutputStream.Write(b, 0, b.Length);
          c.Response.Close();
        }
      });
    }

    public void Dispose() {
      site.Close();
      // The variables are cleared before Reset, so state built afterwards no longer looks in this
      // test's folder.
      Environment.SetEnvironmentVariable("GABYEOUN_UPDATE_TESTDIR", null);
      Environment.SetEnvironmentVariable("GABYEOUN_UPDATE_DRYRUN", null);
      Reset();
      var w = Fields(typeof(WebFolder));
      for (int i = 0; i < w.Length; i++) w[i].SetValue(null, was[i]);
    }

    /// <summary>
    /// Only reassignable statics: readonly fields and constants are left out, so Reset and the
    /// restore never try to set them.
    /// </summary>
    static FieldInfo[] Fields(Type t) {
      return t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsInitOnly && !f.IsLiteral).ToArray();
    }

    // The process-wide state of Updater and WebFolder, as a fresh start has it.
    static void Reset() {
      // Sets each writable static of both classes to its default (0, false or null). The reopen
      // list is readonly and so is skipped by Fields, which is why it is emptied in place.
      foreach (var f in Fields(typeof(Updater)).Concat(Fields(typeof(WebFolder))))
        f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
      ((List<string>)typeof(Updater).GetField("reopen", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
    }

    // A web bundle zip whose version.txt holds version, date and minExe.
    static byte[] Bundle(string ver, string minExe) {
      // The zip sits beside its source folder (folder path plus .zip), not inside it, so it is not
      // packed into itself.
      var d = Ui.Dir("bundle"); var z = d + ".zip";
      File.WriteAllText(Path.Combine(d, "version.txt"), ver + "\n2027.01.02\n" + minExe + "\n");
      File.WriteAllText(Path.Combine(d, "index.html"), "<title>" + ver + "</title>");
      ZipFile.CreateFromDirectory(d, z);
      return File.ReadAllBytes(z);
    }

    // Puts a file on the site; its manifest entry carries url, size and SHA-256 (size/sha overridable).
    Dictionary<string, object> Entry(string name, byte[] b, long size = -1, string sha = null) {
      // sha256 is upper-case hex with no dashes. An explicit size or sha lets a test publish an
      // entry that disagrees with the bytes served.
      files[name] = b;
      using (var s = SHA256.Create())
        return new Dictionary<string, object> { { "url", url + name }, { "size", size < 0 ? b.Length : size },
          { "sha256", sha ?? BitConverter.ToString(s.ComputeHash(b)).Replace("-", "") } };
    }

    /// <summary>
    /// A given exe entry becomes the top level (url, size, sha256, version), and web is nested
    /// under "web" with version, minExe and date. When exe is null only a version is published, so
    /// no installer is offered.
    /// </summary>
    void Manifest(string exeVer, Dictionary<string, object> exe, string webVer, string minExe, Dictionary<string, object> web) {
      var m = exe ?? new Dictionary<string, object>();
      m["version"] = exeVer;
      if (web != null) { web["version"] = webVer; web["minExe"] = minExe; web["date"] = "2027.01.02"; m["web"] = web; }
      files["latest.json"] = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(m));
    }

    string Upd(string name) { return Path.Combine(dir, "update", name); }
    string Dry() { var p = Path.Combine(dir, "dry.txt"); return File.Exists(p) ? File.ReadAllText(p) : ""; }
    /// <summary>
    /// Choose runs on the UI thread as the page's button would; Task.Yield only makes the lambda an
    /// async Task for Ui.Run.
    /// </summary>
    static void Install() { Ui.Run(async () => { Updater.Choose("install"); await Task.Yield(); }); }


    // Evaluates a page expression until it gives want (JSON), failing after 30 s.
    static async Task Page(AppForm f, string js, string want) {
      string got = null;
      // Retries every 200 ms; on time-out the last value is asserted, so the failure shows what
      // the page last returned.
      for (var t = DateTime.Now; (DateTime.Now - t).TotalSeconds < 30; await Task.Delay(200))
        if ((got = await Ui.Core(f).ExecuteScriptAsync(js)) == want) return;
      Assert.Equal(want, got);
    }

    // A window on files whose page is up; body runs, then the window is closed if still open.
    static void With(List<string> files, Func<AppForm, Task> body) {
      Ui.WebBesideTests();   // Pick as at start, over the page beside the tests
      Ui.Run(async () => {
        var f = new AppForm(files); f.Show();
        // The finally closes the window and waits for disposal, so the next test starts with none
        // open.
        try { await Ui.Until(() => f.Cur != null && f.Cur.PageReady, 60, "page ready"); await body(f); }
        finally { if (!f.IsDisposed) { f.Close(); await Ui.Until(() => f.IsDisposed, 30, "closed"); } }
      });
    }

    [Fact]
    public void NewerWebBundleIsFetchedShownInstalledAndPickedWithTheDocumentReopened() {
      var zip = Bundle("2.1", "1.0");
      // The manifest names no installer, so only the bundle is fetched.
      Manifest("1.0", null, "2.1", "1.0", Entry("w.zip", zip));
      // A stale .part file that the download is expected to remove.
      Directory.CreateDirectory(Upd("")); File.WriteAllText(Upd("old.part"), "x");
      var pdf = Path.Combine(dir, "a.pdf"); File.WriteAllText(pdf, "%PDF-1.4");
      string card = "document.getElementById('gb-update').shadowRoot.querySelector";
      With(new List<string> { pdf }, async f => {
        // Ui sets GABYEOUN_NO_UPDATE for the whole run; it is cleared only around this one Start.
        Environment.SetEnvironmentVariable("GABYEOUN_NO_UPDATE", null);
        Updater.Start();
        Environment.SetEnvironmentVariable("GABYEOUN_NO_UPDATE", "1");
        // The update card lives in the shadow root of #gb-update; its b element shows the version
        // and date from the manifest.
        await Page(f, card + "('b').textContent", "\"새 버전 2.1 (2027.01.02)\"");
        Assert.Equal("받음 화면 묶음 2.1", Updater.LastCheck);
        Assert.Equal(zip, File.ReadAllBytes(Upd("GabyeounPDF-web-2.1.zip")));
        Assert.False(File.Exists(Upd("old.part")));
        Assert.Equal("받음 화면 묶음 2.1", Updater.Check());          // a verified file is not downloaded again
        // Start and Check together requested w.zip only once.
        Assert.Equal(1, hits.Count(h => h == "w.zip"));
        await Ui.Core(f).ExecuteScriptAsync(card + "('button').click()");   // 설치
        await Ui.Until(() => f.IsDisposed, 60, "window closed");
      });
      // Run after the window closed: it unpacks the bundle into web/2.1 with ok.txt as its marker,
      // and records the relaunch with --after-update and the open document.
      Updater.ApplyOnExit();
      Assert.Equal("화면 묶음: 풂 2.1\n다시 켬: GabyeounPDF.exe --after-update\n다시 열 문서: " + pdf + "\n", Dry());
      Assert.True(File.Exists(Path.Combine(dir, "web", "2.1", "ok.txt")));
      Reset();                                                     // the relaunched process
      // After the reset, WebFolder picks the unpacked bundle, and the document list saved at exit
      // comes back.
      Assert.Equal(Path.Combine(dir, "web", "2.1"), WebFolder.Dir);
      Assert.Equal("2.1", WebFolder.Version);
      Assert.Equal(new List<string> { pdf }, Updater.TakeReopen());
    }

    [Fact]
    public void ReportReachesTheSiteWithVersionAndKindAndThePageGetsItsAnswer() {
      // A port freed right after binding has no server on it, so a report sent there answers with
      // code 0.
      var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); string down = "http://" + l.LocalEndpoint + "/api/report"; l.Stop();
      With(new List<string>(), async f => {
        Func<string, string, Task> report = async (to, want) => {
          Environment.SetEnvironmentVariable("GABYEOUN_REPORT_URL", to);
          // window.__r is cleared first, so the previous call's answer is not mistaken for this
          // one.
          await Ui.Core(f).ExecuteScriptAsync("window.__r=null;PDFWEB_LITE.report({message:'문제'}).then(r=>window.__r=r)");
          await Page(f, "window.__r", want);
        };
        await report(url + "api/report", "{\"ok\":true,\"code\":200}");
        await report(url + "api/none", "{\"ok\":false,\"code\":404}");
        await report(down, "{\"ok\":false,\"code\":0}");
      });
      // Only the first target reached api/report (api/none was only logged in hits), so exactly
      // one body arrived.
      var got = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reports.Single());
      Assert.Equal("문제", got["message"]);
      Assert.Equal(WebFolder.Version, got["version"]);
      Assert.Equal("desktop", got["kind"]);
    }

    [Fact]
    public void NewInstallerRunsWithUpdateRunAfterItsBundleIsUnpacked() {
      // The bundle's minExe 2.0 matches the installer version, and both files are fetched.
      Manifest("2.0", Entry("s.exe", new byte[] { 1, 2, 3 }), "2.1", "2.0", Entry("w.zip", Bundle("2.1", "2.0")));
      Assert.Equal("받음 설치 파일 2.0 화면 묶음 2.1", Updater.Check());
      Assert.Equal("2.1", Updater.ReadyVersion);
      Updater.ApplyOnExit();
      Assert.Equal("설치 안 함\n", Dry());                          // not chosen: nothing runs
      Install();
      Updater.ApplyOnExit();
      // Once install is chosen, the bundle is unpacked before the installer runs with --update
      // --run; no document was open, so the reopen line is empty.
      Assert.EndsWith("화면 묶음: 풂 2.1\n실행: GabyeounPDF-2.0-Setup.exe --update --run\n다시 열 문서: \n", Dry());
    }

    [Fact]
    public void SizeOrShaMismatchIsRefusedAndNothingIsKept() {
      var zip = Bundle("2.1", "1.0");
      // The declared size is one byte over the real size.
      Manifest("1.0", null, "2.1", "1.0", Entry("w.zip", zip, zip.Length + 1));
      Assert.Equal("화면 묶음 크기 다름", Updater.Check());
      // The size is correct, but the hash does not match.
      Manifest("1.0", null, "2.1", "1.0", Entry("w.zip", zip, -1, new string('0', 64)));
      Assert.Equal("화면 묶음 SHA-256 다름", Updater.Check());
      // Neither refused download leaves a file in the update folder.
      Assert.Empty(Directory.GetFiles(Upd("")));
      // A verified installer is not offered on its own when its bundle fails.
      Manifest("2.0", Entry("s.exe", new byte[] { 1, 2, 3 }), "2.1", "2.0", Entry("w.zip", zip, -1, new string('0', 64)));
      Assert.Equal("화면 묶음 SHA-256 다름", Updater.Check());
      // The refused bundle leaves nothing ready, so choosing install afterwards runs nothing.
      Assert.Null(Updater.ReadyVersion);
      Install();
      Updater.ApplyOnExit();
      Assert.Equal("설치 안 함\n", Dry());
    }

    [Fact]
    public void SkippedVersionIsNotFetchedButANewerOneIs() {
      Manifest("1.0", null, "2.1", "1.0", Entry("w.zip", Bundle("2.1", "1.0")));
      Updater.Check();
      Updater.Choose("skip");
      // The skip still holds after the downloaded files are gone: Check refuses 2.1 without
      // requesting w.zip again and creates no folder.
      Directory.Delete(Upd(""), true);
      Assert.Equal("다시 보지 않기 2.1", Updater.Check());
      Assert.Equal(1, hits.Count(h => h == "w.zip"));
      Assert.False(Directory.Exists(Upd("")));
      // A newer version than the skipped one is fetched as usual.
      Manifest("1.0", null, "2.2", "1.0", Entry("w2.zip", Bundle("2.2", "1.0")));
      Assert.Equal("받음 화면 묶음 2.2", Updater.Check());
    }

    [Fact]
    public void TakeReopenKeepsDraftsAndExistingFilesOnceAndOnlyOnce() {
      var a = Path.Combine(dir, "a.pdf"); File.WriteAllText(a, "%PDF");
      // Mixes a real file, a draft key, a blank line, a missing file, an empty draft key, the real
      // path padded with spaces and a repeated draft key.
      File.WriteAllLines(Path.Combine(dir, "update-reopen.txt"),
        new[] { a, "draft:k1", "", Path.Combine(dir, "gone.pdf"), "draft:", " " + a + " ", "draft:k1" });
      // Only a and draft:k1 survive, trimmed and each kept once, in order. The list file is then
      // deleted, so a second call returns nothing.
      Assert.Equal(new List<string> { a, "draft:k1" }, Updater.TakeReopen());
      Assert.Empty(Updater.TakeReopen());
      Assert.Empty(Directory.GetFiles(dir, "update-reopen*"));
    }

    [Fact]
    public void PickTakesNewestCompleteBundleThisExeMayRunAndDeletesLosers() {
      string root = Path.Combine(dir, "web");
      Action<string, string, bool> put = (name, minExe, ok) => {
        var d = Path.Combine(root, name); Directory.CreateDirectory(d);
        // The date comes from name[2], so "2.3" gets 2027.03.01.
        File.WriteAllText(Path.Combine(d, "version.txt"), name.Replace(".part", "") + "\n2027.0" + name[2] + ".01\n" + minExe);
        if (ok) File.WriteAllText(Path.Combine(d, "ok.txt"), name);
      };
      // 2.3 has an empty minExe, 2.4 lacks ok.txt, and 2.5.part is a partial folder.
      put("2.1", "1.0", true); put("2.3", "", true); put("2.4", "1.0", false); put("2.5.part", "1.0", true);
      put("2.6", "9.0", true); put("2.2", "1.26.1211.1016", true);
      // 2.3 is picked: the newer bundles are either incomplete, partial or need viewer 9.0, and an
      // empty minExe sets no limit.
      Assert.Equal(Path.Combine(root, "2.3"), WebFolder.Dir);
      Assert.Equal("2.3", WebFolder.Version);
      Assert.Equal("2027.03.01", WebFolder.Date);
      // 2.1, 2.2, 2.4 and 2.5.part are deleted, while 2.6, newer than the pick, is kept.
      Assert.Equal(new[] { "2.3", "2.6" }, Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(n => n));
    }
  }
}
