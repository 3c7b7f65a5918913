using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PdfWeb.Tests {
  // Program and Setup jobs as child processes, each with its own temp HOME.
  public class ProgramTests {
    static string Inst(string h) { return Path.Combine(h, "data/Programs/GabyeounPDF"); }
    static string Data(string h) { return Path.Combine(h, "data/GabyeounPDF"); }
    static string Reg(string h) { return Path.Combine(h, ".mono/registry/CurrentUser/software"); }
    // Mono registry files naming the program, by key path or by value.
    static string[] Ours(string h) {
      return Directory.GetFiles(Reg(h), "*", SearchOption.AllDirectories).Where(f => {
        var s = f.Substring(Reg(h).Length) + File.ReadAllText(f);
        return s.IndexOf("gabyeoun", StringComparison.OrdinalIgnoreCase) >= 0 || s.Contains(Info.AppName);
      }).ToArray();
    }
    // Pid of a running process whose command line (words joined by spaces) matches, or 0.
    internal static int Pid(Func<string, bool> match) {
      foreach (var d in Directory.GetDirectories("/proc"))
        try { if (match(File.ReadAllText(d + "/cmdline").Replace('\0', ' '))) return int.Parse(Path.GetFileName(d)); } catch { }
      return 0;
    }
    // Kills a process and its descendants (a viewer and its Chromium).
    static void KillTree(int pid) {
      foreach (var d in Directory.GetDirectories("/proc"))
        try { if (File.ReadAllText(d + "/stat").Split(')')[1].Split(' ')[2] == pid.ToString()) KillTree(int.Parse(Path.GetFileName(d))); } catch { }
      try { Process.GetProcessById(pid).Kill(); } catch { }
    }
    // Runs the viewer with TMPDIR set to tmp, where test mode keeps its browser profile.
    static int Viewer(string args, string home, string tmp, int sec) {
      var old = Environment.GetEnvironmentVariable("TMPDIR");
      Environment.SetEnvironmentVariable("TMPDIR", tmp);
      try { return Ui.Exec(Ui.Viewer, args, home, sec); } finally { Environment.SetEnvironmentVariable("TMPDIR", old); }
    }
    static void Wait(Func<bool> cond, int sec) { for (var t = DateTime.Now; !cond() && (DateTime.Now - t).TotalSeconds < sec; ) Thread.Sleep(100); }

    [Fact]
    public void QuietInstallUnpacksAndRegisters() {
      var h = Ui.Dir("quiet");
      Assert.Equal(0, Ui.Exec(Ui.Installer, "--quiet", h));
      Assert.True(File.Exists(Path.Combine(Inst(h), "GabyeounPDF.exe")));
      Assert.True(File.Exists(Path.Combine(Inst(h), "web/index.html")));
      var un = File.ReadAllText(Path.Combine(Reg(h), "microsoft/windows/currentversion/uninstall/gabyeounpdf/values.xml"));
      Assert.Contains(Path.Combine(Inst(h), "GabyeounPDF.exe") + "&quot; --uninstall --quiet", un);
      // A failed install exits 1: here a file stands where the Programs folder must go.
      var bad = Ui.Dir("quiet-bad");
      Directory.CreateDirectory(Path.Combine(bad, "data"));
      File.WriteAllText(Path.Combine(bad, "data/Programs"), "");
      Assert.Equal(1, Ui.Exec(Ui.Installer, "--quiet", bad));
    }

    [Fact]
    public void QuietUninstallRemovesWhatRegisterWroteThenTheFolders() {
      var h = Ui.Dir("uninst");
      // Another program's Open-with entry for .pdf must survive the uninstall.
      var owp = Path.Combine(Reg(h), "classes/.pdf/openwithprogids");
      Directory.CreateDirectory(owp);
      File.WriteAllText(Path.Combine(owp, "values.xml"), "<values>\n<value name=\"Other.pdf\"\ntype=\"string\">x</value>\n</values>");
      Assert.Equal(0, Ui.Exec(Ui.Installer, "--quiet", h));
      Assert.NotEmpty(Ours(h));
      foreach (var d in new[] { "update", "web" }) Directory.CreateDirectory(Path.Combine(Data(h), d));
      File.WriteAllText(Path.Combine(Data(h), "update-log.txt"), "");

      Assert.Equal(0, Ui.Exec(Path.Combine(Inst(h), "GabyeounPDF.exe"), "--uninstall --quiet", h));
      Assert.Empty(Ours(h));
      Assert.Contains("Other.pdf", File.ReadAllText(Path.Combine(owp, "values.xml")));
      // The folders go once the cmd.exe stand-in has waited (ping -n 3); the log stays.
      Wait(() => !Directory.Exists(Inst(h)), 15);
      Assert.False(Directory.Exists(Inst(h)));
      Assert.False(Directory.Exists(Path.Combine(Data(h), "update")) || Directory.Exists(Path.Combine(Data(h), "web")));
      Assert.True(File.Exists(Path.Combine(Data(h), "update-log.txt")));
    }

    [Fact]
    public void UpdateRunInstallsOverAndStartsViewerWithReopenList() {
      var h = Ui.Dir("upd");
      Assert.Equal(0, Ui.Exec(Ui.Installer, "--quiet", h));
      var exe = Path.Combine(Inst(h), "GabyeounPDF.exe");
      File.WriteAllText(exe, "old");
      var pdf = Path.Combine(h, "a b.pdf");
      File.WriteAllText(pdf, "%PDF-1.4");
      var list = Path.Combine(Data(h), "update-reopen.txt");
      Directory.CreateDirectory(Data(h));
      File.WriteAllLines(list, new[] { pdf, "draft:k1", "draft:", Path.Combine(h, "gone.pdf") });

      Assert.Equal(0, Ui.Exec(Ui.Installer, "--update --run", h));
      Assert.True(new FileInfo(exe).Length > 1000);
      Assert.False(File.Exists(list));
      // The missing file and the bare draft are dropped.
      int pid = 0;
      Wait(() => (pid = Pid(c => c.EndsWith(exe + " --after-update " + pdf + " --draft=k1 "))) != 0, 10);
      Assert.NotEqual(0, pid);
      KillTree(pid);
    }

    [Fact]
    public void SelfTestWritesItsReportAndScreenshots() {
      var h = Ui.Dir("self");
      string pdf = Path.Combine(h, "a.pdf"), outDir = Path.Combine(h, "out");
      Ui.Pdf(pdf, "Hello");
      Assert.Equal(0, Viewer("--selftest \"" + pdf + "\" \"" + outDir + "\"", h, h, 300));
      // The PDF was drawn and the page's download landed in OUTDIR; the tools of the real web app are absent.
      var log = File.ReadAllText(Path.Combine(outDir, "selftest.txt"));
      Assert.Contains("open: \"canvas 1 / a.pdf\"", log);
      Assert.Contains("save: PDF웹 시험", log);
      Assert.True(File.Exists(Path.Combine(outDir, "open.png")));
      Assert.True(Directory.Exists(Path.Combine(h, "GabyeounPDF-test/WebView2")));
    }

    [Fact]
    public void UiShotIsANormalLaunchOnATempProfile() {
      var h = Ui.Dir("uishot");
      var run = System.Threading.Tasks.Task.Run(() => Viewer("--uishot", h, h, 120));
      var profile = Path.Combine(h, "GabyeounPDF-test/WebView2");
      Wait(() => Pid(c => c.Contains("--user-data-dir=" + profile + " ")) != 0, 60);
      var pid = Pid(c => c.EndsWith(Ui.Viewer + " --uishot "));
      Assert.NotEqual(0, pid);   // still running: a normal launch
      KillTree(pid);
      run.Wait();
      Assert.True(Directory.Exists(profile));
      Assert.False(Directory.Exists(Path.Combine(Data(h), "WebView2")));
    }
  }
}
