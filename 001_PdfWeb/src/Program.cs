/*
 * Starts the program and handles per-user setup. Main sorts the command line into uninstall,
 * self-test, update relaunch or a normal launch. On a normal launch it first offers the file paths
 * to SameFile.Raise so an already open window can take them. After an update it waits for other
 * copies to exit, then has Updater reopen earlier entries instead of opening a fresh window. The
 * shared AppForm.Context message loop runs until every window is gone, and only then does
 * Updater.ApplyOnExit run. Registration writes and removes the shell associations, Add/Remove
 * Programs entry and shortcuts under HKEY_CURRENT_USER.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
namespace PdfWeb
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Uninstall is checked before anything else and exits with its own code; quiet mode
            // needs "--quiet" as exactly the second argument.
            if (args.Length > 0 && args[0] == "--uninstall")
                return Registration.Uninstall(args.Length > 1 && args[1] == "--quiet");

            if (args.Length > 0 && (args[0] == "--selftest" || args[0] == "--uishot"))
                Bridge.TestMode = true;
            // With fewer than three arguments "--selftest" only sets TestMode and falls through to
            // a normal launch.
            if (args.Length >= 3 && args[0] == "--selftest")
                return SelfTest.Run(args[1], args[2]);

            var files = new List<string>();
            // Arguments starting with "--" and paths that do not exist are dropped silently; the
            // rest are made absolute so Raise and AppForm compare full paths.
            foreach (var a in args)
                if (!a.StartsWith("--") && File.Exists(a)) files.Add(Path.GetFullPath(a));

            // 같은 파일을 이미 여는 창이 있으면 그 창으로 보내고 새 창은 만들지 않습니다.
            if (Array.IndexOf(args, "--after-update") < 0
                && Array.IndexOf(args, "--relaunch") < 0
                && files.Count > 0)
            {
                // Every file for which Raise returns true is removed from the list, and the
                // process exits with 0 when none remain. The update and relaunch flags bypass this
                // handoff.
                files.RemoveAll(SameFile.Raise);
                if (files.Count == 0) return 0;
            }

            // 업데이트 뒤에는 방금 끝난 본체가 파일을 놓을 때까지 적당히 기다립니다.
            if (Array.IndexOf(args, "--after-update") >= 0 || Array.IndexOf(args, "--relaunch") >= 0)
            {
                if (Array.IndexOf(args, "--after-update") >= 0) Bridge.AfterUpdate = true;
                var me = Process.GetCurrentProcess().Id;
                // Polls for other processes with the same executable name, skipping its own Id, at
                // most 40 times with 250 ms between checks, so it waits up to about 10 seconds and
                // then continues regardless.
                for (int i = 0; i < 40; i++)
                {
                    var others = Process.GetProcessesByName(
                        System.IO.Path.GetFileNameWithoutExtension(Info.ExeName));
                    bool any = false;
                    foreach (var p in others) if (p.Id != me) { any = true; break; }
                    if (!any) break;
                    System.Threading.Thread.Sleep(250);
                }
            }

            var reopen = new List<string>();
            if (Array.IndexOf(args, "--after-update") >= 0 || Array.IndexOf(args, "--relaunch") >= 0)
            {
                // "--draft=abc" becomes the entry "draft:abc"; the length check drops a bare
                // "--draft=" that has nothing after the equals sign.
                foreach (var a in args)
                    if (a.StartsWith("--draft=") && a.Length > 8)
                        reopen.Add("draft:" + a.Substring(8));
                    else if (!a.StartsWith("--") && File.Exists(a))
                        reopen.Add(Path.GetFullPath(a));
                // Entries from TakeReopen are appended after the command-line ones, skipping exact
                // string duplicates; paths differing only in letter case both stay.
                foreach (var a in Updater.TakeReopen())
                    if (!reopen.Contains(a)) reopen.Add(a);
            }

            if (reopen.Count > 0)
            {
                // Only the first entry is passed true as the second argument; the order comes from
                // the command line first and TakeReopen second.
                for (int i = 0; i < reopen.Count; i++) Updater.OpenEntry(reopen[i], i == 0);
                Updater.WatchReopen();
            }
            else new AppForm(files).Show();

            Updater.Listen();
            Updater.Start();
            // Runs on the shared context rather than a form, so the loop ends when that context
            // exits and not when any single window closes.
            Application.Run(AppForm.Context);

            // 새 창이 모두 닫혔을 때만 파일을 교체합니다(잠금 최소).
            Updater.ApplyOnExit();
            return 0;
        }
    }

    // ===== 연결 프로그램으로 등록 (사용자 단위, 관리자 권한 불필요) =====
    internal static class Registration
    {
        /// <summary>
        /// Prefix for per-user class keys; every ProgId, extension and Applications key below is
        /// built by appending to it.
        /// </summary>
        const string Classes = @"Software\Classes\";
        const string Uninst = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Info.Key;

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// The Programs special folder is the per-user Start Menu programs folder, so no
        /// administrator rights are needed to write here.
        /// </summary>
        static string StartMenuLnk
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.Programs), Info.AppName + ".lnk");
            }
        }
        /// <summary>바탕화면에 바로가기가 있는지.</summary>
        public static bool HasDesktopLink { get { return File.Exists(DesktopLnk); } }
        static string DesktopLnk
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.DesktopDirectory), Info.AppName + ".lnk");
            }
        }

        public static void Register(string dir, bool desktop, string version, long sizeKb)
        {
            string exe = Path.Combine(dir, Info.ExeName);
            // Icon index 0 of the executable, used as the fallback for any file type without its
            // own .ico.
            string icon = "\"" + exe + "\",0";
            string icoDir = Path.Combine(dir, "fileicons");
            // %1 is quoted so a document path containing spaces reaches Main as a single argument.
            string cmd = "\"" + exe + "\" \"%1\"";
            var cu = Microsoft.Win32.Registry.CurrentUser;
            string type = Info.Doc + " 문서";

            // 파일 종류마다 fileicons 폴더의 아이콘을 붙이고, 없으면 프로그램 아이콘을 씁니다.
            Func<string, string> iconFor = n =>
            {
                var f = Path.Combine(icoDir, n + ".ico");
                return File.Exists(f) ? "\"" + f + "\"" : icon;
            };
            // Writes one ProgId key with the same type label for its default and friendly names,
            // its icon, the open command and the Application values.
            Action<string, string> setProg = (id, ic) =>
            {
                using (var k = cu.CreateSubKey(Classes + id))
                {
                    k.SetValue("", type);
                    k.SetValue("FriendlyTypeName", type);
                    using (var d = k.CreateSubKey("DefaultIcon")) d.SetValue("", ic);
                    using (var o = k.CreateSubKey(@"shell\open\command")) o.SetValue("", cmd);
                    using (var a = k.CreateSubKey("Application"))
                    {
                        a.SetValue("ApplicationName", Info.AppName);
                        a.SetValue("ApplicationCompany", Info.Publisher);
                        a.SetValue("ApplicationIcon", icon);
                    }
                }
            };

            setProg(Info.ProgId, iconFor("file"));
            // 확장자마다 그 파일 종류의 아이콘으로 연결 프로그램을 등록합니다.
            foreach (var ext in Info.Exts)
            {
                setProg(Info.ProgOf(ext), iconFor(ext.TrimStart('.')));
                var owp = cu.CreateSubKey(Classes + ext + @"\OpenWithProgids");
                try
                {
                    // The generic ProgId is removed from the extension's OpenWithProgids so only
                    // the per-extension ProgId is offered; the value name is what counts, so the
                    // data is empty with kind None.
                    owp.DeleteValue(Info.ProgId, false);
                    // Mono's registry has no kind None, so there the empty value is Binary.
                    owp.SetValue(Info.ProgOf(ext), new byte[0], Type.GetType("Mono.Runtime") != null ? Microsoft.Win32.RegistryValueKind.Binary : Microsoft.Win32.RegistryValueKind.None);
                }
                finally { if (owp != null) owp.Dispose(); }
            }

            // '프로그램 선택 창'이 긴 글귀 대신 이름과 설명을 보일 때 쓰는 등록
            using (var app = cu.CreateSubKey(Classes + @"Applications\" + Info.ExeName))
            {
                app.SetValue("FriendlyAppName", Info.AppName);
                using (var st = app.CreateSubKey("SupportedTypes"))
                    foreach (var ext in Info.Exts) st.SetValue(ext, "");
                using (var o = app.CreateSubKey(@"shell\open\command"))
                    o.SetValue("", cmd);
            }
            // 설정 > 앱 > 기본 앱(Windows 10/11 방식)
            using (var cap = cu.CreateSubKey(@"Software\" + Info.Key + @"\Capabilities"))
            {
                cap.SetValue("ApplicationName", Info.AppName);
                cap.SetValue("ApplicationDescription", Info.Description);
                cap.SetValue("ApplicationIcon", icon);
                using (var fa = cap.CreateSubKey("FileAssociations"))
                    foreach (var e in Info.Exts) fa.SetValue(e, Info.ProgOf(e));
            }
            using (var reg = cu.CreateSubKey(@"Software\RegisteredApplications"))
                reg.SetValue(Info.AppName, @"Software\" + Info.Key + @"\Capabilities");

            // '프로그램 추가/제거'에 나타나도록 등록
            using (var un = cu.CreateSubKey(Uninst))
            {
                un.SetValue("DisplayName", Info.AppName);
                un.SetValue("DisplayVersion", version);
                un.SetValue("Publisher", Info.Publisher);
                un.SetValue("DisplayIcon", icon);
                un.SetValue("InstallLocation", dir);
                un.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                un.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
                un.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                un.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                // The DWord holds an int, so a size above int.MaxValue kilobytes is capped at that
                // value.
                un.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb),
                    Microsoft.Win32.RegistryValueKind.DWord);
            }

            // Shortcut failures are ignored so registration still finishes; with desktop false an
            // existing desktop shortcut is deleted, so each call sets the desktop link to match
            // the flag.
            try { Shortcut(StartMenuLnk, exe, dir); } catch { }
            if (desktop) { try { Shortcut(DesktopLnk, exe, dir); } catch { } }
            else TryDelete(DesktopLnk);

            // Called last, after every key and shortcut is in place.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Returns 1 when the user cancels the prompt and 0 otherwise; in quiet mode nothing is
        /// shown.
        /// </summary>
        public static int Uninstall(bool quiet)
        {
            if (!quiet && !UiDialog.Ask(null,
                Info.AppName + Info.Eul + " 지울까요?",
                Info.Doc + " 파일은 지워지지 않습니다.", "지우기", "취소")) return 1;

            var cu = Microsoft.Win32.Registry.CurrentUser;
            // Each delete passes false for throwing on a missing key, so uninstalling twice or
            // after a partial registration does not fail.
            cu.DeleteSubKeyTree(Classes + Info.ProgId, false);
            cu.DeleteSubKeyTree(Classes + @"Applications\" + Info.ExeName, false);
            cu.DeleteSubKeyTree(@"Software\" + Info.Key, false);
            cu.DeleteSubKeyTree(Uninst, false);
            foreach (var ext in Info.Exts)
            {
                cu.DeleteSubKeyTree(Classes + Info.ProgOf(ext), false);
                // The key is opened rather than created, so uninstall never adds an empty
                // OpenWithProgids key; both the generic and the per-extension value are removed.
                var owp = cu.OpenSubKey(Classes + ext + @"\OpenWithProgids", true);
                try { if (owp != null) { owp.DeleteValue(Info.ProgId, false); owp.DeleteValue(Info.ProgOf(ext), false); } }
                finally { if (owp != null) owp.Dispose(); }
            }
            using (var reg = cu.OpenSubKey(@"Software\RegisteredApplications", true))
                if (reg != null) reg.DeleteValue(Info.AppName, false);
            TryDelete(StartMenuLnk);
            TryDelete(DesktopLnk);
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            // The ping serves only as a short delay so this process can exit before its own folder
            // is removed; "&" runs each rmdir even if an earlier one fails. Only the update and
            // web subfolders of DataDir are deleted.
            string cmdLine = "ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + dir
                + "\" & rmdir /s /q \"" + Path.Combine(Info.DataDir, "update")
                + "\" & rmdir /s /q \"" + Path.Combine(Info.DataDir, "web") + "\"";
            try
            {
                // Starting in the temp folder keeps cmd's current directory outside the folder it
                // is removing.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c " + cmdLine)
                {
                    CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false, WorkingDirectory = Path.GetTempPath()
                });
            }
            catch { }
            if (!quiet) UiDialog.Tell(null, "지웠습니다", Info.AppName + Info.Eul + " 이 컴퓨터에서 지웠습니다.");
            return 0;
        }

        /// <summary>
        /// Uses late binding through the WScript.Shell ProgID and reflection, so no interop
        /// assembly is referenced; the icon is index 0 of the target executable.
        /// </summary>
        static void Shortcut(string lnk, string target, string dir)
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                null, sh, new object[] { lnk });
            var st = sc.GetType();
            st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { dir });
            st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Info.Description });
            st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sh);
        }

        /// <summary>
        /// Missing files are skipped and delete errors are swallowed, so callers can run it
        /// unconditionally.
        /// </summary>
        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        public static void OpenDefaultAppsSettings()
        {
            // The registeredAppUser value is AppName, the same value name written under
            // RegisteredApplications; if that launch throws, the plain default apps page is tried,
            // and a second failure is ignored.
            try { Process.Start("ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(Info.AppName)); }
            catch { try { Process.Start("ms-settings:defaultapps"); } catch { } }
        }
    }
}
