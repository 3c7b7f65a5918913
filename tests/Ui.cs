// Test helpers: one long-lived WinForms thread that every test's UI work runs on, a temp data
// folder for the whole run, and child processes of the built programs.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfWeb.Tests {
  static class Ui {
    static readonly SynchronizationContext ctx;
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "gb-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    static Ui() {
      // Nothing real is touched: the per-user data folder lives in a temp folder.
      Directory.CreateDirectory(Temp);
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
      Environment.SetEnvironmentVariable("GABYEOUN_NO_UPDATE", "1");
      var ready = new ManualResetEventSlim();
      SynchronizationContext c = null;
      var t = new Thread(() => {
        using (new Control()) { }
        c = SynchronizationContext.Current;
        ready.Set();
        Application.Run();
      }) { IsBackground = true };
      t.SetApartmentState(ApartmentState.STA);
      t.Start();
      ready.Wait();
      ctx = c;
      WebBesideTests();
    }

    // The test host is not GabyeounPDF.exe, so WebFolder would look beside it: point its pick at
    // the page copied beside the tests.
    public static void WebBesideTests() {
      var _ = WebFolder.Dir;
      typeof(WebFolder).GetField("dir", BindingFlags.NonPublic | BindingFlags.Static)
        .SetValue(null, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"));
    }

    // The core of a window's WebView2 control.
    public static CoreWebView2 Core(AppForm f) { return f.Controls.OfType<WebView2>().First().CoreWebView2; }

    // Runs body on the UI thread and waits for it, rethrowing its failure.
    public static void Run(Func<Task> body, int sec = 120) {
      var done = new TaskCompletionSource<bool>();
      ctx.Post(async _ => {
        try { await body(); done.SetResult(true); } catch (Exception ex) { done.SetException(ex); }
      }, null);
      if (!done.Task.Wait(sec * 1000)) throw new TimeoutException("UI work did not finish in " + sec + " s");
      if (done.Task.Exception != null) ExceptionDispatchInfo.Capture(done.Task.Exception.InnerException).Throw();
    }

    // Polls until cond holds, failing after sec seconds.
    public static async Task Until(Func<bool> cond, int sec = 30, string what = "condition") {
      for (var t = DateTime.Now; !cond(); await Task.Delay(100))
        if ((DateTime.Now - t).TotalSeconds > sec) throw new TimeoutException(what);
    }

    public static string Dir(string name) {
      var d = Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
      Directory.CreateDirectory(d);
      return d;
    }

    // Writes a one-page PDF that shows one line of text (Helvetica), with a correct cross-reference table.
    public static string Pdf(string path, string line) {
      var text = "BT /F1 24 Tf 20 40 Td (" + line + ") Tj ET";
      var objs = new[] {
        "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 100] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
        "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
      var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
      var xref = "xref\n0 6\n0000000000 65535 f \n";
      for (int i = 0; i < objs.Length; i++) {
        xref += pdf.Length.ToString("D10") + " 00000 n \n";
        pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
      }
      var start = pdf.Length;
      pdf.Append(xref).Append("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n").Append(start).Append("\n%%EOF\n");
      File.WriteAllText(path, pdf.ToString());
      return path;
    }

    // Runs a built program under Mono with its per-user folders in home; returns the exit code.
    public static int Exec(string exe, string args, string home, int sec = 120) {
      var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
      psi.EnvironmentVariables["HOME"] = home;
      psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
      psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
      using (var p = Process.Start(psi)) {
        if (!p.WaitForExit(sec * 1000)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
        return p.ExitCode;
      }
    }
    public static string Viewer { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GabyeounPDF.exe"); } }
    public static string Installer { get { return Path.Combine(Root, "002_PdfWeb/bin/Debug/net48/GabyeounPDF-Setup.exe"); } }
  }
}
