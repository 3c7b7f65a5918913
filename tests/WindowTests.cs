// AppForm's window jobs on the test's WinForms loop: same file, close prompt, repaint after
// minimize, recovery after Chromium dies, and window.open.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PdfWeb.Tests {
  public class WindowTests {
    static WindowTests() { Wm(); }

    // Xvfb has no window manager, so nothing minimizes or restores a window. This one does only that:
    // an iconify request (WM_CHANGE_STATE) sets _NET_WM_STATE_HIDDEN on the window, an activation
    // request (_NET_ACTIVE_WINDOW) clears it; Mono reads the window state from that property.
    const string X = "libX11.so.6";
    [DllImport(X)] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(X)] static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
    [DllImport(X)] static extern IntPtr XDefaultRootWindow(IntPtr d);
    [DllImport(X)] static extern int XSelectInput(IntPtr d, IntPtr w, IntPtr mask);
    [DllImport(X)] static extern int XNextEvent(IntPtr d, IntPtr ev);
    [DllImport(X)] static extern int XPending(IntPtr d);
    [DllImport(X)] static extern int XChangeProperty(IntPtr d, IntPtr w, IntPtr prop, IntPtr type, int format, int mode, IntPtr[] data, int n);
    [DllImport(X)] static extern int XDeleteProperty(IntPtr d, IntPtr w, IntPtr prop);
    [DllImport(X)] static extern int XFlush(IntPtr d);
    static void Wm() {
      var d = XOpenDisplay(IntPtr.Zero);
      IntPtr change = XInternAtom(d, "WM_CHANGE_STATE", false), active = XInternAtom(d, "_NET_ACTIVE_WINDOW", false),
        state = XInternAtom(d, "_NET_WM_STATE", false), hidden = XInternAtom(d, "_NET_WM_STATE_HIDDEN", false);
      XSelectInput(d, XDefaultRootWindow(d), (IntPtr)(1 << 19));   // SubstructureNotifyMask
      new Thread(() => {
        var ev = Marshal.AllocHGlobal(192);
        // Polls, never blocking in native code, so that the test domain can unload.
        for (; ; Thread.Sleep(20)) while (XPending(d) > 0 && XNextEvent(d, ev) == 0) {
          if (Marshal.ReadInt32(ev) != 33) continue;   // ClientMessage: window at 32, type at 40, data at 56
          IntPtr w = Marshal.ReadIntPtr(ev, 32), type = Marshal.ReadIntPtr(ev, 40);
          if (type == change && Marshal.ReadInt64(ev, 56) == 3) XChangeProperty(d, w, state, (IntPtr)4, 32, 0, new[] { hidden }, 1);
          else if (type == active) XDeleteProperty(d, w, state);
          XFlush(d);
        }
      }) { IsBackground = true }.Start();
    }
    static string Doc(string name, string text) {
      var p = Path.Combine(Ui.Dir("win"), name); File.WriteAllText(p, text); return p;
    }
    static async Task<string> Js(AppForm f, string js) { return await Ui.Core(f).ExecuteScriptAsync(js); }

    // Waits until a page expression gives want (as JSON).
    static async Task Expect(AppForm f, string js, string want) {
      for (var t = DateTime.Now; await Js(f, js) != want; await Task.Delay(200))
        if ((DateTime.Now - t).TotalSeconds > 30) throw new TimeoutException(js + " = " + want);
    }
    static string Json(string s) { return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(s); }
    // Waits until the page shows the text file.
    static Task Shows(AppForm f, string file) { return Expect(f, "document.title+$('text').value", Json(Path.GetFileName(file) + File.ReadAllText(file))); }
    // A window on a text file whose page is up and showing it.
    static async Task<AppForm> Open(string file) {
      var f = new AppForm(new List<string> { file });
      f.Show();
      await Ui.Until(() => f.Cur != null && f.Cur.PageReady, 60, "page ready");
      await Shows(f, file);
      return f;
    }
    // The page opens file through its open button (the host's pick).
    static Task Pick(AppForm f, string file) {
      f.Cur.AutoPick = (accept, multi) => new[] { file };
      return Js(f, "$('open').click()");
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
    static Task Minimize(Form f) {
      f.WindowState = FormWindowState.Minimized;
      return Ui.Until(() => f.WindowState == FormWindowState.Minimized, 10, "minimized");
    }
    static Task Edit(AppForm f, string text) {
      return Js(f, "$('text').value=" + Json(text) + ";$('text').dispatchEvent(new Event('input'))");
    }

    [Fact]
    public void SameFileRaisesTheWindowHoldingIt() {
      string a = Doc("a.txt", "a"), b = Doc("b.txt", "b");
      Ui.Run(async () => {
        var f = await Open(a);
        try {
          Assert.False(SameFile.Raise(b));
          await Minimize(f);
          Assert.True(SameFile.Raise(a.ToUpperInvariant()));   // paths compare without case
          await Ui.Until(() => f.WindowState == FormWindowState.Normal, 10, "restored");
          // The held file follows the document the page opened last.
          await Pick(f, b);
          await Ui.Until(() => SameFile.Raise(b), 10, "holds b");
          // Under Mono a released event can still be opened for some milliseconds: wait for it to go.
          await Ui.Until(() => !SameFile.Raise(a), 10, "a released");
        } finally { await Shut(f); }
        await Ui.Until(() => !SameFile.Raise(b), 10, "b released");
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
          // Restored as the window manager does when the user brings the window back.
          await Minimize(f); f.Activate();
          await Ui.Until(() => f.Kicks == 2, 10, "repaint on restore");
          // A second restore within 1.5 s is not repainted again.
          await Minimize(f); f.Activate();
          await Ui.Until(() => f.WindowState == FormWindowState.Normal, 10, "restored");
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
          await Pick(f, b);
          await Shows(f, b);
          var old = Ui.Core(f);
          var dir = Path.Combine(Info.DataDir, "WebView2");
          var pid = ProgramTests.Pid(c => c.Contains("--user-data-dir=" + dir + " ") && !c.Contains("--type="));
          Assert.NotEqual(0, pid);
          Process.GetProcessById(pid).Kill();
          await Ui.Until(() => Ui.Core(f) != null && Ui.Core(f) != old && f.Cur.PageReady, 60, "rebuilt");
          await Shows(f, b);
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
          Assert.Equal("\"https://app.pdf.example/index.html?w=2\"", await Js(g, "location.href"));
          var env = typeof(Bridge).GetField("env", BindingFlags.NonPublic | BindingFlags.Instance);
          Assert.Same(env.GetValue(f.Cur), env.GetValue(g.Cur));
        } finally { if (g != null) await Shut(g); await Shut(f); }
      });
    }
  }
}
