/*
 * Installs, updates and uninstalls the program for the current user without admin rights.
 * Program.Main hands the arguments to Setup.Run, which picks update mode, quiet mode or the setup
 * window. Update mode waits for or closes running copies, installs, and can relaunch them with the
 * files they had open. Install unpacks the embedded payload.zip into Info.InstallDir and then
 * calls Registration.Register, which writes file classes, app capabilities, the uninstall entry
 * and shortcuts under HKEY_CURRENT_USER. CloseOthers and Run share update-reopen.txt and
 * update-log.txt in Info.DataDir: CloseOthers appends files to reopen, and Run reads that list and
 * deletes it after installing.
 */
namespace PdfWeb {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Management;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;

    internal static class Program {
        [STAThread]
        static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run's result is the exit code: 0 on success or when the window closes, 1 when an
            // install throws, 2 when old copies would not close.
            return Setup.Run(args);
        }
    }

    // 파일 종류 등록과 지우기.
    internal static class Registration {
        const string Classes = @"Software\Classes\";
        /// <summary>
        /// The last segment equals Info.Key; Register writes this key and Uninstall deletes the
        /// same one.
        /// </summary>
        const string Uninst = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Info.Key;

        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        static string StartMenuLnk {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Info.AppName + ".lnk"); }
        }
        /// <summary>
        /// Update installs pass this to Register, so a user who removed the desktop shortcut does
        /// not get it back.
        /// </summary>
        public static bool HasDesktopLink { get { return File.Exists(DesktopLnk); } }
        static string DesktopLnk {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Info.AppName + ".lnk"); }
        }

        /// <summary>
        /// Writes only under HKEY_CURRENT_USER, so no elevation is needed. CreateSubKey opens keys
        /// that already exist, so running it over an older install overwrites values in place.
        /// sizeKb is the unpacked payload size computed by Install.
        /// </summary>
        public static void Register(string dir, bool desktop, string version, long sizeKb) {
            string exe = Path.Combine(dir, Info.ExeName);
            string icon = "\"" + exe + "\",0";              // ,0은 0.ico
            // %1 is replaced by the opened file's path. The quotes keep paths that contain spaces
            // together as one argument.
            string cmd = "\"" + exe + "\" \"%1\"";

            RegistryKey cu = Registry.CurrentUser;
            const string type = Info.Doc + " 문서";
            // fileicons 폴더에 파일 종류별 아이콘이 있으면 그것을, 없으면 프로그램 아이콘을 쓴다.
            Func<string, string> iconFor = n => {
                string f = Path.Combine(dir, "fileicons", n + ".ico");
                return File.Exists(f) ? "\"" + f + "\"" : icon;
            };
            // Writes one file class: the type name, the icon, the open command, and an Application
            // subkey that names this program for that class.
            Action<string, string> assoc = (id, ic) => {
                using (RegistryKey k = cu.CreateSubKey(Classes + id)) {
                    k.SetValue("", type);
                    k.SetValue("FriendlyTypeName", type);
                    using (RegistryKey di = k.CreateSubKey("DefaultIcon")) di.SetValue("", ic);
                    using (RegistryKey s = k.CreateSubKey(@"shell\open\command")) s.SetValue("", cmd);
                    using (RegistryKey a = k.CreateSubKey("Application")) {
                        a.SetValue("ApplicationName", Info.AppName);
                        a.SetValue("ApplicationCompany", Info.Publisher);
                        a.SetValue("ApplicationIcon", icon);
                    }
                }
            };

            // ① ProgId 하나
            assoc(Info.ProgId, iconFor("file"));
            // ② 파일 종류마다 하나
            foreach (string ext in Info.Exts) {
                // For ".pdf" this writes class GabyeounPDF.pdf and uses fileicons\pdf.ico when
                // that file exists.
                assoc(Info.ProgOf(ext), iconFor(ext.TrimStart('.')));
                // 옛 등록(ProgId)이 남아 있으면 같이 치운다
                using (RegistryKey w = cu.CreateSubKey(Classes + ext + @"\OpenWithProgids")) {
                    // Drops the shared ProgId from this extension's Open with list and adds the
                    // per-extension class as an empty value of kind None. DeleteValue with false
                    // does not throw when the old value is absent.
                    // Mono's registry has no kind None, so there the empty value is Binary.
                    try { w.DeleteValue(Info.ProgId, false); w.SetValue(Info.ProgOf(ext), new byte[0], Type.GetType("Mono.Runtime") != null ? RegistryValueKind.Binary : RegistryValueKind.None); }
                    finally { if (w != null) w.Dispose(); }
                }
            }
            // ③ 등록 정보·앱 목록
            using (RegistryKey reg = cu.CreateSubKey(Classes + @"Applications\" + Info.ExeName)) {
                reg.SetValue("FriendlyAppName", Info.AppName);
                using (RegistryKey st = reg.CreateSubKey("SupportedTypes")) foreach (string e in Info.Exts) st.SetValue(e, "");
                using (RegistryKey shc = reg.CreateSubKey(@"shell\open\command")) shc.SetValue("", cmd);
            }
            // Capabilities maps each extension to its per-extension class. The
            // RegisteredApplications value below points at this key by path under the name
            // AppName, which OpenDefaultAppsSettings passes to the settings page.
            using (RegistryKey caps = cu.CreateSubKey(@"Software\" + Info.Key + @"\Capabilities")) {
                caps.SetValue("ApplicationName", Info.AppName);
                caps.SetValue("ApplicationDescription", Info.Description);
                caps.SetValue("ApplicationIcon", icon);
                using (RegistryKey fa = caps.CreateSubKey("FileAssociations")) foreach (string e in Info.Exts) fa.SetValue(e, Info.ProgOf(e));
            }
            using (RegistryKey r = cu.CreateSubKey(@"Software\RegisteredApplications")) {
                r.SetValue(Info.AppName, @"Software\" + Info.Key + @"\Capabilities");
            }
            // 프로그램 추가 제거 — 제어판이 읽는다
            using (RegistryKey u = cu.CreateSubKey(Uninst)) {
                u.SetValue("DisplayName", Info.AppName);
                u.SetValue("DisplayVersion", version);
                u.SetValue("Publisher", Info.Publisher);
                u.SetValue("DisplayIcon", icon);
                u.SetValue("InstallLocation", dir);
                u.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                u.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
                u.SetValue("NoModify", 1, RegistryValueKind.DWord);
                u.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size is in kilobytes and is clamped so the cast to a DWORD-sized int cannot
                // overflow. For example, 52,428,800 bytes unpacked gives 51200.
                u.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
            }

            // 시작 메뉴. 바탕화면은 저장한 선택을 따른다.
            Shortcut(StartMenuLnk, exe, dir);
            // When desktop is false an existing desktop link is removed, so a quiet install with
            // --no-desktop over an earlier install drops it. A failed delete is ignored.
            if (desktop) Shortcut(DesktopLnk, exe, dir);
            else try { if (File.Exists(DesktopLnk)) File.Delete(DesktopLnk); } catch { }
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); // 아이콘이 바뀌었다고 알린다
        }

        // 등록을 지우고, 잠시 뒤 설치 폴더와 자료 폴더를 지우는 명령을 따로 띄운다.
        public static int Uninstall(bool quiet) {
            // Returns 1 when the user declines, before anything is removed. Quiet mode skips both
            // dialogs.
            if (!quiet && !UiDialog.Ask(null, Info.AppName + Info.Eul + " 지울까요?", Info.Doc + " 파일은 지워지지 않습니다.", "지우기", "취소")) return 1;

            RegistryKey cu = Registry.CurrentUser;
            // Passing false makes each delete do nothing for keys that are already gone, so
            // uninstall can run again after a partial removal.
            cu.DeleteSubKeyTree(Classes + Info.ProgId, false);
            cu.DeleteSubKeyTree(Classes + @"Applications\" + Info.ExeName, false);
            cu.DeleteSubKeyTree(@"Software\" + Info.Key, false);
            cu.DeleteSubKeyTree(Uninst, false);
            foreach (string ext in Info.Exts) {
                cu.DeleteSubKeyTree(Classes + Info.ProgOf(ext), false);
                // The extension key and its OpenWithProgids key remain. Only this program's two
                // value names are removed, so other programs' entries stay.
                using (RegistryKey w = cu.OpenSubKey(Classes + ext + @"\OpenWithProgids", true)) { if (w != null) { w.DeleteValue(Info.ProgId, false); w.DeleteValue(Info.ProgOf(ext), false); } }
            }
            using (RegistryKey r = cu.OpenSubKey(@"Software\RegisteredApplications", true)) { if (r != null) r.DeleteValue(Info.AppName, false); }
            TryDelete(StartMenuLnk); TryDelete(DesktopLnk);
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

            // Removes the folder of the running exe rather than Info.InstallDir, so the folder
            // removed is the one this copy runs from.
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            // The running exe cannot delete its own folder, so a separate cmd first pings loopback
            // three times as a pause of about two seconds. Then it removes the exe folder and the
            // update and web folders under Info.DataDir; anything else there, such as
            // update-log.txt, stays.
            string cmdLine = "ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + dir + "\" & rmdir /s /q \"" + Path.Combine(Info.DataDir, "update") + "\" & rmdir /s /q \"" + Path.Combine(Info.DataDir, "web") + "\"";
            try {
                // The working directory is the temp folder, so cmd itself does not hold a
                // directory it is removing. If it fails to start, the error is ignored and
                // uninstall still reports success.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "cmd.exe", "/c " + cmdLine)
                    { CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
            } catch { }
            if (!quiet) UiDialog.Tell(null, "지웠습니다", Info.AppName + Info.Eul + " 이 컴퓨터에서 지웠습니다.");
            return 0;
        }

        // 바로가기(.lnk)는 WScript.Shell로 만든다.
        static void Shortcut(string lnk, string target, string dir) {
            try {
                // WScript.Shell is reached by late binding, so no interop assembly is referenced.
                // Any failure, including a missing ProgID, leaves no shortcut and is swallowed.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object s = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type st = s.GetType();
                st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { target });
                st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { dir });
                st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { Info.Description });
                // Uses the first icon in the target exe.
                st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { target + ",0" });
                st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, s, null);
                // Releasing both COM objects frees them now instead of at garbage collection.
                Marshal.FinalReleaseComObject(s);
                Marshal.FinalReleaseComObject(shell);
            } catch { }
        }
        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
        public static void OpenDefaultAppsSettings() {
            // registeredAppUser carries the value name Register writes under
            // RegisteredApplications. If that launch throws, the general default apps page is
            // tried, and a second failure is ignored.
            try { Process.Start("ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(Info.AppName)); }
            catch { try { Process.Start("ms-settings:defaultapps"); } catch { } }
        }
    }

    internal static class Setup {
        const int WM_CLOSE = 0x0010;

        /// <summary>
        /// Callback for EnumWindows: returning true keeps the enumeration going over all top-level
        /// windows.
        /// </summary>
        delegate bool EnumProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumProc f, IntPtr l);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Flags match exact strings anywhere in args. --update takes precedence over --quiet, and
        /// with neither flag the setup window runs.
        /// </summary>
        public static int Run(string[] args) {
            if (Array.IndexOf(args, "--update") >= 0) {
                // 예전 버전이 아직 켜져 있으면 갈아끼울 수 없으니 먼저 닫는다.
                string name = Path.GetFileNameWithoutExtension(Info.ExeName);
                // Remembers the pids already asked to close, so each running copy gets one request
                // rather than one every half second.
                HashSet<int> asked = new HashSet<int>();
                // Polls every 500 ms for up to 1200 rounds, about ten minutes. Copies
                // get the first seven rounds, about 3.5 seconds, to exit on their own.
                // From i = 6 on, CloseOthers asks whichever copies are still running
                // to close.
                for (int i = 0; i < 1200 && Process.GetProcessesByName(name).Length > 0; i++) {
                    Thread.Sleep(500);
                    if (i >= 6)
                        CloseOthers(name, asked);
                }
                // Exit code 2: old copies are still running, so no files were replaced.
                if (Process.GetProcessesByName(name).Length > 0) return 2;
                try {
                    Install(Registration.HasDesktopLink, null); // 바탕화면에 바로가기가 있으면 그대로 둔다
                    // --run은 설치 뒤에 새 버전을 켜는 일이다. 설치만 마친 경우에는 프로그램을 시작하지 않는다.
                    if (Array.IndexOf(args, "--run") >= 0) {
                        // 열던 파일을 갈아낀 뒤에도 그대로 연다
                        string open = "--after-update";
                        // Written by CloseOthers for older copies that had files open, with one
                        // path or draft: entry per line.
                        string reopenFile = Path.Combine(Info.DataDir, "update-reopen.txt");
                        try {
                            foreach (string line in File.ReadAllLines(reopenFile, System.Text.Encoding.UTF8)) {
                                string f = line.Trim();
                                // A line "draft:abc" adds " --draft=abc"; a bare "draft:" is
                                // dropped by the length check. Plain paths are quoted and kept
                                // only if the file still exists.
                                if (f.StartsWith("draft:") && f.Length > 6)
                                    open += " --draft=" + f.Substring(6);
                                else if (f.Length > 0 && File.Exists(f))
                                    open += " \"" + f + "\"";
                            }
                            // Deleted after a successful read so the same files are not reopened
                            // on the next update. A missing list throws into the catch, and open
                            // stays "--after-update".
                            File.Delete(reopenFile);
                        } catch { }
                        // Starts the newly installed exe. A launch failure is ignored, and the
                        // update still returns 0.
                        try { Process.Start(Path.Combine(Info.InstallDir, Info.ExeName), open.Trim()); } catch { }
                        try { File.AppendAllText(Path.Combine(Info.DataDir, "update-log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Info.Version + " 설치 끝: 다시 켬 " + open + "\r\n", System.Text.Encoding.UTF8); } catch { }
                    }
                    return 0;
                } catch { return 1; }
            }
            if (Array.IndexOf(args, "--quiet") >= 0) {
                // Creates the desktop shortcut unless --no-desktop is given. Shows no dialogs and
                // returns 0 on success or 1 on any exception.
                try { Install(Array.IndexOf(args, "--no-desktop") < 0, null); return 0; } catch { return 1; }
            }
            // The window's outcome is not passed back: the exit code is 0 once it closes.
            Application.Run(new SetupForm());
            return 0;
        }

        // 설치하려면 돌고 있는 예전 버전부터 닫는다.
        // 알림을 받는 창에는 '바로 설치' 신호를 보내고, 받지 못하는 예전 본은 열던 파일을 적어 두고 보이는 창에 WM_CLOSE를 보낸다.
        static void CloseOthers(string name, HashSet<int> asked) {
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcessesByName(name)) {
                // Skips this process and any pid already in asked; Add returns false for a repeat.
                if (p.Id == self || !asked.Add(p.Id)) continue;
                try {
                    // Copies that created the named event Local\GabyeounPDF-update-now-<pid> get
                    // it set. OpenExisting throws when no such event exists, which sends older
                    // copies to the fallback below.
                    using (EventWaitHandle ev = EventWaitHandle.OpenExisting("Local\\" + Info.Key + "-update-now-" + p.Id)) ev.Set();
                    UpdLog("다른 창(" + p.Id + ")에 설치 알림");
                }
                catch {
                    List<string> reopen = new List<string>();
                    try {
                        // WMI supplies the other process's full command line, which
                        // System.Diagnostics.Process does not expose for other processes.
                        using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + p.Id))
                            foreach (ManagementObject o in s.Get()) {
                                string cl = o["CommandLine"] as string ?? "";
                                // Splits into quoted runs or whitespace tokens. For
                                // "C:\P\GabyeounPDF.exe" "D:\a b.pdf" --x, the exe path is dropped
                                // for ending in .exe, D:\a b.pdf is kept if it exists, and --x is
                                // dropped as a flag.
                                foreach (Match m in System.Text.RegularExpressions.Regex.Matches(cl, "\"([^\"]+)\"|(\\S+)")) {
                                    string a = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                                    if (!a.StartsWith("--") && !a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(a)) reopen.Add(Path.GetFullPath(a));
                                }
                            }
                    } catch { }
                    if (reopen.Count > 0) try {
                        Directory.CreateDirectory(Info.DataDir);
                        // Appends rather than overwrites, so files from several closed copies
                        // collect in one list for Run to reopen.
                        File.AppendAllLines(Path.Combine(Info.DataDir, "update-reopen.txt"), reopen, System.Text.Encoding.UTF8);
                    } catch { }
                    uint target = (uint)p.Id;
                    // Posts WM_CLOSE, which returns at once, to every visible top-level window of
                    // that pid. The polling loop in Run then waits for the process to exit.
                    EnumWindows((h, l) => { uint pid; GetWindowThreadProcessId(h, out pid); if (pid == target && IsWindowVisible(h)) PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); return true; }, IntPtr.Zero);
                    UpdLog("예전 프로그램 창(" + p.Id + ") 닫기 요청 / 다시 열 파일 " + (reopen.Count > 0 ? String.Join(" | ", reopen.ToArray()) : "없음"));
                }
            }
        }

        // 업데이트 기록
        static void UpdLog(string s) {
            // Shares update-log.txt with Run. Write failures, such as DataDir not existing yet,
            // are ignored.
            try { File.AppendAllText(Path.Combine(Info.DataDir, "update-log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Info.Version + " " + s + "\r\n", System.Text.Encoding.UTF8); } catch { }
        }


        // WebView2 런타임 버전 — 없으면 null(32비트 칸과 64비트 칸 둘 다 본다).
        public static string WebView2Version() {
            string[] keys = {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            };
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser }) {
                foreach (string k in keys) {
                    using (RegistryKey kk = hive.OpenSubKey(k)) {
                        object v = kk == null ? null : kk.GetValue("pv");
                        if (v is string && (string)v != "" && (string)v != "0.0.0.0") return (string)v;
                    }
                }
            }
            return null;
        }

        // 내장된 묶음을 설치 폴더에 풀고 등록한다.
        public static void Install(bool desktop, Action<int> progress) {
            // Exceptions propagate to the caller; Run turns them into exit code 1.
            string dir = Info.InstallDir;
            Directory.CreateDirectory(dir);

            string webDir = Path.Combine(dir, "site");
            // Only the site subfolder is cleared before unpacking, so files dropped from the
            // payload there do not linger. Every other file is overwritten entry by entry.
            if (Directory.Exists(webDir)) Directory.Delete(webDir, true);

            long total = 0;
            // The payload is an embedded resource of this exe named payload.zip.
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(st, System.IO.Compression.ZipArchiveMode.Read)) {
                int n = 0, N = zip.Entries.Count;
                foreach (System.IO.Compression.ZipArchiveEntry e in zip.Entries) {
                    n++;
                    // Zip names use '/', so they are turned into the system's separators and
                    // normalised. A name such as ../x resolves outside dir and fails the check
                    // below.
                    string outPath = Path.GetFullPath(Path.Combine(dir, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!outPath.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue; // 밖으로 새는 묶음은 무시
                    // Names ending in '/' are folder entries with no data.
                    if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(outPath); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    e.ExtractToFile(outPath, true);
                    // Sums the uncompressed sizes of written files only; Register stores
                    // total/1024 as the estimated size.
                    total += e.Length;
                    // Reports on every 40th entry and on the last: entry 80 of 200 gives 40. An
                    // empty archive never enters the loop, so N is never zero here.
                    if (progress != null && (n % 40 == 0 || n == N)) progress(n * 100 / N);
                }
            }
            // Registration happens only after every entry has been written.
            Registration.Register(dir, desktop, Info.Version, total / 1024);
        }
    }
}
