// AppForm's window jobs on the test's WinForms loop: same file, close prompt, repaint after
// minimize, recovery after Chromium dies, and window.open.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace PdfWeb.Tests {
  public class WindowTests {
    static string Doc(string name, string text) {
      var p = Path.Combine(Ui.Dir("win"), name); File.WriteAllText(p, text); return p;
    }
    static CoreWebView2 Core(AppForm f) { return f.Controls.OfType<WebView2>().First().CoreWebView2; }
    static async Task<string> Js(AppForm f, string js) { return await Core(f).ExecuteScriptAsync(js); }

    // A window on files whose page is up and showing the last of them.
    static async Task<AppForm> Open(params string[] files) {
      var f = new AppForm(files.ToList());
      f.Show();
      await Ui.Until(() => f.Text == Path.GetFileName(files.Last()) + " - 가벼운 PDF" && f.Cur.PageReady, 60, "page shows the file");
      return f;
    }
    static async Task Shut(AppForm f) {
      if (f.IsDisposed) return;
      try { await Js(f, "window.__liteDoc=null"); } catch { }
      f.Close();
      await Ui.Until(() => f.IsDisposed, 30, "window closed");
    }
    // Presses a button of the open UiDialog.
    static async Task Answer(string button) {
      UiButton b = null;
      await Ui.Until(() => (b = Application.OpenForms.OfType<UiDialog>().SelectMany(d => d.Controls.OfType<UiButton>()).FirstOrDefault(x => x.Text == button)) != null, 30, "dialog " + button);
      b.PerformClick();
    }
    static Task Edit(AppForm f, string text) {
      return Js(f, "$('text').value=" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(text) + ";$('text').dispatchEvent(new Event('input'))");
    }

    [Fact]
    public void SameFileRaisesTheWindowHoldingIt() {
      string a = Doc("a.txt", "a"), b = Doc("b.txt", "b");
      Ui.Run(async () => {
        var f = await Open(a);
        try {
          Assert.False(SameFile.Raise(b));
          f.WindowState = FormWindowState.Minimized;
          Assert.True(SameFile.Raise(a.ToUpperInvariant()));   // paths compare without case
          await Ui.Until(() => f.WindowState == FormWindowState.Normal, 10, "restored");
          // The held file follows the document the page opened last.
          await Js(f, "PDFWEB_LITE.openPath(" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(b) + ")");
          await Ui.Until(() => SameFile.Raise(b), 10, "holds b");
          Assert.False(SameFile.Raise(a));
        } finally { await Shut(f); }
        Assert.False(SameFile.Raise(b));
      });
    }

    [Fact]
    public void ClosingAnEditedPageAsksSaveDiscardOrCancel() {
      var notes = Doc("notes.txt", "old");
      Ui.Run(async () => {
        var ended = 0;
        EventHandler h = delegate { ended++; };
        AppForm.Context.ThreadExit += h;
        try {
          var f = await Open(notes);
          await Edit(f, "새 내용");
          f.Close(); await Answer("취소");
          await Task.Delay(1000);
          Assert.False(f.IsDisposed);
          f.Close(); await Answer("저장");
          await Ui.Until(() => f.IsDisposed, 30, "closed after saving");
          Assert.Equal("새 내용", File.ReadAllText(notes));
          Assert.Equal(1, ended);   // the last window ends the program

          var g = await Open(notes);
          await Edit(g, "버릴 내용");
          g.Close(); await Answer("저장 안 함");
          await Ui.Until(() => g.IsDisposed, 30, "closed without saving");
          Assert.Equal("새 내용", File.ReadAllText(notes));
        } finally { AppForm.Context.ThreadExit -= h; }
      });
    }

    [Fact]
    public void RestoreFromMinimizeRepaintsOnce() {
      var a = Doc("a.txt", "a");
      Ui.Run(async () => {
        var f = await Open(a);
        try {
          await Ui.Until(() => f.Kicks == 1, 10, "first repaint after showing");
          await Task.Delay(1600);
          f.WindowState = FormWindowState.Minimized; f.WindowState = FormWindowState.Normal;
          await Ui.Until(() => f.Kicks == 2, 10, "repaint on restore");
          // A second restore within 1.5 s is not repainted again.
          f.WindowState = FormWindowState.Minimized; f.WindowState = FormWindowState.Normal;
          await Task.Delay(500);
          Assert.Equal(2, f.Kicks);
        } finally { await Shut(f); }
      });
    }

    [Fact]
    public void ChromiumDyingRebuildsTheViewOnTheLastFile() {
      string a = Doc("a.txt", "a"), b = Doc("b.txt", "둘째");
      Ui.Run(async () => {
        var f = await Open(a);
        try {
          await Js(f, "PDFWEB_LITE.openPath(" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(b) + ")");
          await Ui.Until(() => f.Text == "b.txt - 가벼운 PDF", 30, "b shown");
          var old = Core(f);
          var dir = Path.Combine(Info.DataDir, "WebView2");
          var pid = ProgramTests.Pid(c => c.Contains("--user-data-dir=" + dir + " ") && !c.Contains("--type="));
          Assert.NotEqual(0, pid);
          Process.GetProcessById(pid).Kill();
          await Ui.Until(() => Core(f) != null && Core(f) != old && f.Cur.PageReady, 60, "rebuilt");
          await Ui.Until(() => f.Text == "b.txt - 가벼운 PDF", 30, "b reopened");
          Assert.Equal("\"둘째\"", await Js(f, "$('text').value"));
        } finally { await Shut(f); }
      });
    }

    [Fact]
    public void WindowOpenGivesANewWindowOnTheSameEnvironment() {
      var a = Doc("a.txt", "a");
      Ui.Run(async () => {
        var f = await Open(a);
        AppForm g = null;
        try {
          await Js(f, "window.open('https://app.pdf.example/index.html?w=2')");
          await Ui.Until(() => (g = Application.OpenForms.OfType<AppForm>().FirstOrDefault(x => x != f && x.Cur != null && x.Cur.PageReady)) != null, 30, "popup window");
          Assert.Equal("https://app.pdf.example/index.html?w=2", Core(g).Source);
          Assert.Equal("true", await Js(g, "window.opener!==null"));
        } finally { if (g != null) await Shut(g); await Shut(f); }
      });
    }
  }
}
