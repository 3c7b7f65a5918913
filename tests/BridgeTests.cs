// Bridge on a core of the WebView2 stand-in, joined as SelfTest joins them: an off-screen form's
// handle, a controller on it, then Bridge.Start over a web folder of the test's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace PdfWeb.Tests {
  public class BridgeTests {
    /// <summary>
    /// The page records the name of each pdfweb-open, pdfweb-openFail and pdfweb-saved event in
    /// window.got, in arrival order, and on open reads the first file's text into window.text; the
    /// non-ASCII title lets the first test check that the title survives intact.
    /// </summary>
    const string Page = "<!doctype html><meta charset=utf-8><title>시험 화면</title><script>window.got=[];" +
      "['open','openFail','saved'].forEach(t=>addEventListener('pdfweb-'+t,e=>got.push(t)));" +
      "addEventListener('pdfweb-open',async e=>{window.text=await (await e.detail.files[0].getFile()).text()})</script>";

    // Starts a Bridge on files over web (a folder, or null for a missing one) and runs body on its page.
    static void With(string web, List<string> files, Func<CoreWebView2, Bridge, Task> body) {
      // WebFolder's private static dir field decides which folder Bridge serves, so the test
      // points it at its own folder before CreateEnv and Start run.
      var dir = typeof(WebFolder).GetField("dir", BindingFlags.NonPublic | BindingFlags.Static);
      Ui.Run(async () => {
        var form = new Form();
        CoreWebView2Controller ctl = null;
        // Whatever body does, the finally calls Ui.WebBesideTests, then closes the controller and
        // disposes the form, so no Chromium page outlives the test.
        try {
          dir.SetValue(null, web ?? Path.Combine(Ui.Temp, "no-web"));
          var env = await Bridge.CreateEnv();
          ctl = await env.CreateCoreWebView2ControllerAsync(form.Handle);
          var b = new Bridge(ctl.CoreWebView2, env, form, files);
          // The handler is attached before Start so the first "ready" cannot be missed; the |=
          // keeps ready true once it has been seen, whatever messages follow.
          var ready = false; b.Message += t => ready |= t == "ready";
          await b.Start(false);
          // With no web folder there is no wait on ready; that test's body polls for the missing
          // page's text instead.
          if (web != null) await Ui.Until(() => ready, 60, "page ready");
          await body(ctl.CoreWebView2, b);
        } finally { Ui.WebBesideTests(); if (ctl != null) ctl.Close(); form.Dispose(); }
      });
    }

    /// <summary>
    /// Writes Page as index.html into the folder Ui.Dir gives for "web" and returns that folder for
    /// With.
    /// </summary>
    static string Web() { var d = Ui.Dir("web"); File.WriteAllText(Path.Combine(d, "index.html"), Page); return d; }

    /// <summary>
    /// Polls every 200 ms for up to 30 s and returns the last result, so a failing Assert.Equal
    /// shows what the page last gave; results are JSON, so a string comes back quoted, as in
    /// "\"404\"".
    /// </summary>
    static async Task<string> Eval(CoreWebView2 core, string js, string want) {
      string got = null;
      for (var t = DateTime.Now; (DateTime.Now - t).TotalSeconds < 30 && got != want; await Task.Delay(200)) got = await core.ExecuteScriptAsync(js);
      return got;
    }

    [Fact]
    public void PageLoadsAndMessagesGetAnswers() {
      // The one launch file, whose text the page must read back through Bridge.
      var doc = Path.Combine(Ui.Dir("doc"), "notes.txt"); File.WriteAllText(doc, "첫 줄");
      With(Web(), new List<string> { doc }, async (core, b) => {
        Assert.Equal("\"시험 화면\"", await core.ExecuteScriptAsync("document.title"));
        // ready → open: the launch file reaches the page, read back through its token URL
        Assert.Equal("\"첫 줄\"", await Eval(core, "window.text||null", "\"첫 줄\""));
        Assert.Equal(doc, b.LastFile);
        // A path that does not exist must end in pdfweb-openFail; the expected list is every event
        // so far, in order.
        await core.ExecuteScriptAsync("PDFWEB_LITE.openPath('/nowhere/x.pdf')");
        Assert.Equal("\"open,openFail\"", await Eval(core, "got.join()", "\"open,openFail\""));
      });
    }

    [Fact]
    public void FileHostServesTokensOnlyAndForeignHostsAreRefused() {
      With(Web(), new List<string>(), async (core, b) => {
        // An unknown token on the file host should get 404; the foreign fetch uses no-cors, so an
        // answered request shows as an opaque response, while a request that failed as a network
        // error would set "network".
        await core.ExecuteScriptAsync("fetch('https://file.pdfweb.example/nosuchtoken/a.pdf').then(r=>window.bad=''+r.status);" +
          "fetch('https://foreign.example/x',{mode:'no-cors'}).then(r=>window.far='answered '+r.type,()=>window.far='network')");
        Assert.Equal("\"404\"", await Eval(core, "window.bad||null", "\"404\""));
        // Bridge answers (403) instead of letting the request reach the network.
        Assert.Equal("\"answered opaque\"", await Eval(core, "window.far||null", "\"answered opaque\""));
      });
    }

    [Fact]
    public void MissingWebFolderShowsMissingPage() {
      // With no web folder, Bridge must show its own page carrying this message.
      With(null, new List<string>(), async (core, b) => {
        Assert.Equal("true", await Eval(core, "!!document.body&&document.body.innerText.includes('화면 파일을 찾지 못했습니다')", "true"));
      });
    }

    [Fact]
    public void AnchorDownloadLandsInAutoSaveDir() {
      var outDir = Ui.Dir("downloads");
      With(Web(), new List<string>(), async (core, b) => {
        // Set after Start, before the click, so the download from the blob anchor is written into
        // outDir.
        b.AutoSaveDir = outDir;
        await core.ExecuteScriptAsync("(()=>{const a=document.createElement('a');a.href=URL.createObjectURL(new Blob(['저장 시험']));" +
          "a.download='받음.txt';document.body.append(a);a.click()})()");
        var saved = Path.Combine(outDir, "받음.txt");
        // The length check waits past the moment the file exists but holds no bytes yet; the
        // page's pdfweb-saved event is checked after.
        await Ui.Until(() => File.Exists(saved) && new FileInfo(saved).Length > 0, 30, "download");
        Assert.Equal("저장 시험", File.ReadAllText(saved));
        Assert.Equal("\"saved\"", await Eval(core, "got.join()", "\"saved\""));
      });
    }
  }
}
