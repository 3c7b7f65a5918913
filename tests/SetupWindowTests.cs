/*
 * Runs the built setup program under Mono with HOME and XDG_DATA_HOME pointed at a fresh temp
 * folder, and drives its window with xdotool key presses. It then checks that the viewer
 * executable was installed under the data folder, that an uninstall key appeared in Mono's
 * file-based registry, and that setup exited with code 0.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PdfWeb.Tests {
  public class SetupWindowTests {
    // A person's keys on the centred setup window, through xdotool: Enter presses 설치, Esc then presses 닫기.
    static void Keys(string key) {
      using (var p = Process.Start(new ProcessStartInfo("xdotool", "mousemove 640 512 key " + key) { UseShellExecute = false })) p.WaitForExit();
    }

    [Fact]
    public void SetupWindowInstallsThenCloses() {
      var home = Ui.Dir("setupwin");
      var psi = new ProcessStartInfo("mono", "\"" + Ui.Installer + "\"") { UseShellExecute = false };
      psi.EnvironmentVariables["HOME"] = home;
      psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
      var key = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/gabyeounpdf");
      using (var p = Process.Start(psi)) {
        try {
          // Gives the window time to come up; an installer that has already exited here fails the
          // test.
          Thread.Sleep(6000);
          Assert.False(p.HasExited);
          Keys("Return");
          // Polls every 0.5 s, up to 60 times (30 s), until the registry key folder appears, which
          // the test takes as the end of the install.
          for (int i = 0; i < 60 && !Directory.Exists(key); i++) Thread.Sleep(500);
          Assert.True(File.Exists(Path.Combine(home, "data/Programs/GabyeounPDF/GabyeounPDF.exe")));
          Assert.True(Directory.Exists(key));
          Thread.Sleep(1000);
          Keys("Escape");
          Assert.True(p.WaitForExit(10000));
          Assert.Equal(0, p.ExitCode);
        } finally { if (!p.HasExited) p.Kill(); }
      }
    }
  }
}
