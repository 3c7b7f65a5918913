/*
 * Checks a manifest in the background at start and again on a timer, and downloads a newer
 * installer and/or web bundle into the update folder after verifying size and SHA-256. When a page
 * is ready it posts one notice to a single window. The user's answer comes back through Choose. On
 * "install", InstallNow signals the other processes and closes every window, and ApplyOnExit then
 * unpacks the bundle, starts the installer or a relaunch, and leaves a reopen list. That list is
 * read back by TakeReopen and WatchReopen. Processes signalled by another process take the Follow
 * path instead and only add their documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PdfWeb
{
    /// <summary>
    /// 원격 갱신. 새 버전을 받아 두고, 화면이 준비된 창에 알림을 보낸다.
    /// 내려받고 확인한 뒤 새 설치 파일과 화면 묶음을 사용자 폴더의 update\ 에 둔다.
    /// 사용자가 "설치"를 고르면 창을 모두 닫고 설치 파일을 실행하거나, 화면 묶음만 바뀌었으면
    /// 풀어서 다시 켠 뒤 방금까지 본 문서를 다시 연다.
    /// </summary>
    internal static class Updater
    {
        /// <summary>
        /// ready and readyWeb hold paths of verified downloads and stay null until Check succeeds.
        /// fetchErr holds the reason for the last Fetch failure, which Check puts into its result
        /// text.
        /// </summary>
        private static string ready, readyWeb, readyWebVersion, fetchErr = "";
        private static System.Threading.Timer recheckTimer;
        /// <summary>
        /// Set to 1 through Interlocked so that timer ticks never run two checks at once.
        /// </summary>
        private static int rechecking;
        private static bool follow;                     // 다른 창에서 설치해서 켜진 것: 따로 설치하지 않고 닫힘을 따른다
        private static DateTime followAt;
        /// <summary>
        /// Named event that this process waits on, keyed by its own process id so that other
        /// processes can find it.
        /// </summary>
        private static System.Threading.EventWaitHandle signal;

        public static string LastCheck = "";
        public static string ReadyVersion, ReadyDate;
        /// <summary>
        /// answered blocks TryShow after the user replies or a close has begun. relaunch marks a
        /// close started by this process's own install.
        /// </summary>
        private static bool relaunch, answered, skip;
        /// <summary>
        /// Paths collected through Remember. AppendReopen writes them out when the windows close.
        /// </summary>
        private static readonly List<string> reopen = new List<string>();   // 닫히는 모든 창의 문서(이어 쓰는 중인 초안 포함)

        public static string ManifestUrl
        {
            get
            {
                return Environment.GetEnvironmentVariable("GABYEOUN_UPDATE_URL")
                    ?? "https://downloads.example/download/" + Info.Key.ToLowerInvariant() + "/latest.json";
            }
        }

        private static string Root { get { return Environment.GetEnvironmentVariable("GABYEOUN_UPDATE_TESTDIR") ?? Info.DataDir; } }
        private static string Dir { get { return Path.Combine(Root, "update"); } }

        /// <summary>
        /// The first check runs on a pool thread so the UI never waits on the network. After it,
        /// the repeating timer calls Recheck.
        /// </summary>
        public static void Start()
        {
            if (Environment.GetEnvironmentVariable("GABYEOUN_NO_UPDATE") == "1") return;
            Task.Run(delegate()
            {
                string result;
                try { result = Check(); }
                catch (Exception ex) { result = "x " + ex.Message; }
                LastCheck = result ?? "";
                if (ready == null && readyWeb == null) return;
                // Any open form will do here, because it only serves to marshal TryShow onto the
                // UI thread. TryShow searches for a ready page on its own.
                Form f = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (f != null) { try { f.BeginInvoke((Action)TryShow); } catch { } }
            });
            // 정한 시간마다 한 번 더 본다.
            int sec = 21600;
            // TryParse leaves sec at 0 when the variable is missing or invalid, so the default
            // comes back below. With "30", both the delay and the period are 30000 ms. The 1000L
            // keeps the product in long.
            int.TryParse(Environment.GetEnvironmentVariable("GABYEOUN_UPDATE_INTERVAL"), out sec);
            if (sec < 1) sec = 21600;
            recheckTimer = new System.Threading.Timer(delegate(object _) { Recheck(); }, null, sec * 1000L, sec * 1000L);
        }

        private static void Recheck()
        {
            if (relaunch || follow) return;     // 이미 끄는 중이면 건드리지 않는다
            if (System.Threading.Interlocked.Exchange(ref rechecking, 1) == 1) return;   // 이전 확인이 아직 실행 중
            try
            {
                string before = ReadyVersion;
                string result;
                try { result = Check(); } catch (Exception ex) { result = "x " + ex.Message; }
                LastCheck = result ?? "";
                Log("다시 확인: " + LastCheck);
                // && binds tighter than ||, so this returns when nothing is ready or the ready
                // version is unchanged since the last check.
                if (ready == null && readyWeb == null || ReadyVersion == before) return;
                Form form = null;
                foreach (Form f in Application.OpenForms) if (f is AppForm) { form = f; break; }
                if (form == null) return;
                try { form.BeginInvoke((Action)delegate()
                {
                    // Clears answered and every window's NoticeSent, so a version newer than one
                    // the user dismissed is announced again.
                    answered = false;
                    foreach (Form x in Application.OpenForms)
                    {
                        AppForm af = x as AppForm;
                        if (af != null && af.Cur != null) af.Cur.NoticeSent = false;   // 새 것이 생겼으니 다시 알린다
                    }
                    TryShow();
                });
                } catch { }
            }
            finally { rechecking = 0; }
        }

        /// <summary>
        /// Lowercase hex without dashes, the same form Fetch gives the manifest hash.
        /// </summary>
        private static string Sha(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// 소식 글을 내려받아 새 버전이 있으면 받아 둔다. 창은 띄우지 않는다.
        /// 돌려주는 글은 확인 결과를 알리는 말이다.
        /// </summary>
        public static string Check()
        {
            // Adds TLS 1.2 to the enabled protocols and keeps those already set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (WebClient w = new WebClient())
            {
                w.Encoding = Encoding.UTF8;
                w.Headers[HttpRequestHeader.UserAgent] = Info.Key + "/" + WebFolder.Version;
                w.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                string body = w.DownloadString(ManifestUrl + "?v=" + WebFolder.Version);
                var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                string before = WebFolder.Version;

                string exeVer = m["version"] as string;
                var web = m.TryGetValue("web", out object w1) ? w1 as Dictionary<string, object> : null;
                string webVer = web != null ? web["version"] as string : null;
                // A web entry without minExe accepts any executable ("0.0"). With no web entry at
                // all, webNew is false anyway.
                string minExe = web != null && web.TryGetValue("minExe", out object m1) ? (m1 as string ?? "0.0") : "99999.0";
                bool exeNew = WebFolder.Newer(exeVer, Info.Version);
                // The bundle must be newer than the interface now loaded, and its minimum
                // executable must not be above the executable that will run: the new installer's
                // version when there is one, otherwise the built-in one. Alongside a new
                // installer, it must also be newer than that installer. Example: installer 1.27
                // with web 1.27 gives webNew false.
                bool webNew = web != null && WebFolder.Newer(webVer, before) && !WebFolder.Newer(minExe, exeNew ? exeVer : Info.Version) && (!exeNew || WebFolder.Newer(webVer, exeVer));
                if (!exeNew && !webNew) return "최신 " + before;
                // verText becomes the higher of the two new versions, and it is what gets
                // announced and compared against the skip file.
                string verText = exeNew ? exeVer : webVer;
                if (webNew && WebFolder.Newer(webVer, verText)) verText = webVer;
                // The date comes from the web entry when the web version is the one announced, and
                // from the top-level manifest otherwise.
                ReadyDate = ((webNew && verText == webVer ? web : m).TryGetValue("date", out object dt) ? dt as string ?? "" : ""); // 소식 글에 적힌 날

                if (verText == Skipped()) return "다시 보지 않기 " + verText;    // 두 번 알리지 않는다

                // keep lists only the files verified in this run. The loop below deletes
                // everything else in the folder, such as leftover .part files and older versions.
                Directory.CreateDirectory(Dir);
                var keep = new List<string>();
                string got = "", setup = null;
                if (exeNew)
                {
                    string path = Fetch(w, m, Info.Key + "-" + exeVer + "-Setup.exe");
                    if (path == null) return "설치 파일 " + fetchErr;
                    setup = path; keep.Add(path);
                    got += "설치 파일 " + exeVer + " ";
                }
                if (webNew)
                {
                    string path = Fetch(w, web, Info.Key + "-web-" + webVer + ".zip");
                    if (path == null) return "화면 묶음 " + fetchErr;
                    readyWeb = path; readyWebVersion = webVer; keep.Add(path);
                    got += "화면 묶음 " + webVer;
                }

                // 파일명과 SHA-256으로 확인한 새 파일만 남긴다. 이름이 달라 쓰지 않는 파일은 치운다.
                foreach (string p in Directory.GetFiles(Dir)) if (!keep.Contains(p)) { try { File.Delete(p); } catch { } }
                // Set only after every needed download succeeded. Recheck compares this value to
                // notice a new release.
                ready = setup;
                ReadyVersion = verText;
                return "받음 " + got.Trim();
            }
        }

        /// <summary>
        /// 받는 것 하나(설치 파일 또는 화면 묶음). 소식 글에서 주소·크기·해시를 꺼내 맞는지 본 뒤
        /// 제자리에 둔다. 맞는 파일이 이미 있으면 새로 받지 않는다.
        /// </summary>
        private static string Fetch(WebClient w, Dictionary<string, object> entry, string name)
        {
            string url = entry["url"] as string;
            string sha = (entry["sha256"] as string ?? "").ToLowerInvariant();
            // A missing url, sha256 or size key throws KeyNotFoundException, which reaches the
            // catch in Start or Recheck as an "x " result.
            long size = Convert.ToInt64(entry["size"]);
            // Only https addresses, or plain http to a loopback port, are accepted.
            if (url == null || (!url.StartsWith("https://") && !url.StartsWith("http://127.0.0.1:")))
                { fetchErr = "주소 오류"; return null; }
            string file = Path.Combine(Dir, name), tmp = file + ".part";
            // A file already present with matching size and hash is reused, so a repeated check
            // downloads nothing.
            if (File.Exists(file) && new FileInfo(file).Length == size && Sha(file) == sha) return file;

            // 먼저 .part에 받고 크기와 해시를 검사한다.
            try { File.Delete(tmp); } catch { }
            w.DownloadFile(url, tmp);
            if (new FileInfo(tmp).Length != size)
            {
                File.Delete(tmp);                     // 크기가 맞지 않으면 불완전한 파일이다
                fetchErr = "크기 다름";
                return null;
            }
            if (Sha(tmp) != sha)
            {
                File.Delete(tmp);
                fetchErr = "SHA-256 다름";
                return null;
            }
            // File.Move throws if the target exists, so the old file is removed first.
            try { File.Delete(file); } catch { }
            File.Move(tmp, file);
            return file;
        }

        // 받아 둔 화면 묶음을 사용자 폴더의 web\<버전>\ 에 풀고 버전을 확인한다. 설치 파일 실행보다 먼저 한다.
        private static string Unpack()
        {
            // The bundle is unpacked into web\<version>.part and only renamed once verified, so
            // Pick never uses a half-extracted folder.
            string target = Path.Combine(WebFolder.Root, readyWebVersion), part = target + ".part";
            try
            {
                // A target that already carries ok.txt was finished before, and is returned as it
                // is.
                if (Directory.Exists(target) && File.Exists(Path.Combine(target, "ok.txt"))) return target;
                if (Directory.Exists(part)) Directory.Delete(part, true);
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.CreateDirectory(WebFolder.Root);
                ZipFile.ExtractToDirectory(readyWeb, part, Encoding.UTF8);
                string[] v = WebFolder.Read(part);
                // The version.txt inside the zip must match the manifest version exactly.
                // Otherwise the staging folder is deleted and null is returned.
                if (v == null || v[0] != readyWebVersion)
                {
                    Directory.Delete(part, true);
                    Log("화면 묶음 버전이 다름: " + (v == null ? "없음" : v[0]));
                    return null;
                }
                // The ok.txt marker is written last, just before the rename, because Pick and the
                // check above require it.
                File.WriteAllText(Path.Combine(part, "ok.txt"), readyWebVersion);
                Directory.Move(part, target);
                Log("화면 묶음 풀기 끝: " + readyWebVersion);
                return target;
            }
            catch (Exception ex)
            {
                Log("화면 묶음 풀기 실패: " + ex.Message);
                try { Directory.Delete(part, true); } catch { }
                return null;
            }
        }

        // 설치 뒤 창의 주인이 바뀌므로, 다시 열 문서 목록을 인자로 적지 않고 이 파일에 적어 새 창이 읽는다.
        public static bool Relaunching { get { return relaunch || follow; } }    // 이 창이 끄는 중인가(새 창이 다시 받지 않도록)
        /// <summary>
        /// The Local\ prefix limits the event name to the current session.
        /// </summary>
        private static string SignalName(int pid) { return @"Local\" + Info.Key + "-update-now-" + pid; }

        /// <summary>
        /// 같은 PC에서 같이 연 다른 창이 설치를 시작하면 알림을 받아 이 창도 닫는다.
        /// </summary>
        public static void Listen()
        {
            // Creates this process's auto-reset event. A background thread waits once, and the
            // first signal hands Follow to the UI thread.
            if (Bridge.TestMode || Environment.GetEnvironmentVariable("GABYEOUN_NO_UPDATE") == "1") return;
            try { signal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset,
                SignalName(System.Diagnostics.Process.GetCurrentProcess().Id)); }
            catch { return; }
            var t = new System.Threading.Thread(delegate()
            {
                try { signal.WaitOne(); } catch { return; }
                Form f = null;
                foreach (Form x in Application.OpenForms) if (x is AppForm) { f = x; break; }
                if (f != null) { try { f.BeginInvoke((Action)Follow); } catch { } }
            }) { IsBackground = true };
            t.Start();
        }
        private static void SignalOthers()
        {
            int me = System.Diagnostics.Process.GetCurrentProcess().Id;
            // Looks for processes with the same executable name. If a process has no event,
            // because it is in test mode or updates are off, OpenExisting throws and that process
            // is skipped.
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(
                System.IO.Path.GetFileNameWithoutExtension(Info.ExeName)))
            {
                if (p.Id == me) continue;
                try { using (var e = System.Threading.EventWaitHandle.OpenExisting(SignalName(p.Id))) e.Set();
                    Log("다른 창(" + p.Id + ")에 설치 알림"); }
                catch { }   // 그 창이 먼저 닫혔거나 알림을 듣지 않으면 넘어간다
            }
        }
        private static void Follow()          // 다른 창이 설치해 주었다: 이 창도 닫는다(설치는 그 창이)
        {
            if (relaunch || follow) return;   // 이미 누가 설치했다
            // answered stops further notices. followAt starts the 60-second clock that ApplyOnExit
            // checks before relaunching.
            follow = true; answered = true; followAt = DateTime.Now;
            Log("다른 창에서 설치하기: 이 프로세스 창도 닫음");
            var forms = new List<Form>();
            foreach (Form f in Application.OpenForms) if (f is AppForm) forms.Add(f);
            foreach (Form f in forms) f.Close();
        }

        /// <summary>
        /// Renaming the file to a per-process name first means only one waiting process reads each
        /// batch. Draft entries need text after the prefix, file entries must exist, and duplicates
        /// are dropped: lines "a.pdf", "a.pdf", "draft:" give just "a.pdf" when it exists.
        /// </summary>
        public static List<string> TakeReopen()   // 다시 열 목록을 한 번 꺼낸다
        {
            var list = new List<string>();
            string mine = ReopenFile + "." + System.Diagnostics.Process.GetCurrentProcess().Id;   // 두 창이 기다릴 때 서로 가로채지 않게 제 것으로 옮긴다
            try
            {
                if (!File.Exists(ReopenFile)) return list;
                File.Move(ReopenFile, mine);
                foreach (var l in File.ReadAllLines(mine, Encoding.UTF8))
                {
                    string p = l.Trim();
                    if ((p.StartsWith("draft:") ? p.Length > 6 : p.Length > 0 && File.Exists(p)) && !list.Contains(p)) list.Add(p);
                }
                File.Delete(mine);
            }
            catch { }
            return list;
        }

        /// <summary>다시 여는 목록의 한 항목 — 일반 문서 또는 "draft:"로 시작하는 이어 쓸 글.</summary>
        public static void OpenEntry(string e, bool first)
        {
            // Six characters strip the "draft:" prefix, and the rest goes to UpdDraft.
            AppForm w = e.StartsWith("draft:")
                ? new AppForm(new List<string>()) { UpdDraft = e.Substring(6) }
                : new AppForm(new List<string> { e });
            // Only the first window keeps its own start position. Later ones use the default
            // location so they don't cover each other.
            if (!first) w.StartPosition = FormStartPosition.WindowsDefaultLocation;
            w.Show();
        }

        public static void WatchReopen()   // 2분 동안 1초마다 다시 열 목록을 보고 창을 연다
        {
            // A Windows Forms timer, so ticks and the windows they open run on the UI thread. 120
            // ticks at 1000 ms give about two minutes.
            var t = new System.Windows.Forms.Timer { Interval = 1000 };
            int n = 0;
            t.Tick += delegate
            {
                if (++n > 120) { t.Stop(); t.Dispose(); return; }
                foreach (string e in TakeReopen()) OpenEntry(e, false);
            };
            t.Start();
        }

        private static void AppendReopen()   // 닫히는 모든 창의 문서(초안·이 창에서 새로 만든 것 포함)를 다시 열 목록에 담는다
        {
            try
            {
                Directory.CreateDirectory(Root);
                // Appends instead of overwriting, so several processes closing together add to one
                // list. InstallNow deletes the old file before this.
                if (reopen.Count > 0) File.AppendAllLines(ReopenFile, reopen, Encoding.UTF8);
            }
            catch { }
        }

        public static void TestRelaunch() { relaunch = true; }

        public static void TestWriteReopen() { try { Directory.CreateDirectory(Root); File.WriteAllLines(ReopenFile, reopen, Encoding.UTF8); } catch { } Log("확인용 설치 시작 / 다시 열 파일 " + (reopen.Count > 0 ? string.Join(" | ", reopen.ToArray()) : "없음")); }        // 설치기가 이 창을 끈 것처럼(화면 확인 전용) — 다시 열 목록이 남는지 확인한다

        public static void Remember(string path)   // 이 창에서 새로 만든 것도 다시 열 목록에 넣는다
        {
            if (path != null && !reopen.Contains(path)) reopen.Add(path);
        }

        public static void Log(string s)   // 갱신 로그에 적는다. 200000 바이트를 넘으면 새로 시작한다
        {
            try
            {
                Directory.CreateDirectory(Root);
                string logFile = Path.Combine(Root, "update-log.txt");
                // The whole log is deleted once it passes the limit, and the next entry starts a
                // new file.
                if (File.Exists(logFile) && new FileInfo(logFile).Length > 200000L) File.Delete(logFile);
                File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + WebFolder.Version + " " + s + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        private static string ReopenFile { get { return Path.Combine(Root, "update-reopen.txt"); } }
        private static string SkipFile { get { return Path.Combine(Root, "update-skip.txt"); } }

        private static string Skipped()
        {
            // A missing file reads as "", which matches no version.
            try { return File.ReadAllText(SkipFile).Trim(); }
            catch { return ""; }
        }

        /// <summary>
        /// Message posted to the page: current version and date, plus the offered version and date,
        /// with a null date sent as "".
        /// </summary>
        public static Dictionary<string, object> Notice(string ver, string date)
        {
            return new Dictionary<string, object> { { "t", "update" }, { "cur", WebFolder.Version }, { "curDate", WebFolder.Date }, { "ver", ver }, { "verDate", date ?? "" } };
        }

        // 화면이 준비된 첫 창에 알림을 한 번 보낸다.
        public static void TryShow()
        {
            // Only the first window with a ready page is used. The loop returns there even if that
            // window was already notified, so one window gets the notice at most once per offer.
            if (ready == null && readyWeb == null || answered) return;
            foreach (Form f in Application.OpenForms)
            {
                AppForm a = f as AppForm;
                if (a != null && a.Cur != null && a.Cur.PageReady)
                {
                    if (!a.Cur.NoticeSent)
                    {
                        a.Cur.NoticeSent = true;
                        a.Cur.PostJson(Notice(ReadyVersion, ReadyDate));
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Any answer sets answered. "skip" writes ReadyVersion to the skip file, and Check
        /// compares against it to stop downloading and announcing that version.
        /// </summary>
        public static void Choose(string a)
        {
            answered = true;
            if (a == "install") InstallNow();
            else if (a == "skip")
            {
                skip = true;
                try { Directory.CreateDirectory(Root); File.WriteAllText(SkipFile, ReadyVersion ?? ""); } catch { }
            }
        }

        private static void InstallNow()
        {
            if (ready == null && readyWeb == null) return;
            // relaunch is set before the windows close so that ApplyOnExit takes the install path.
            // The forms are copied to a list first because closing them changes
            // Application.OpenForms.
            relaunch = true;
            try { File.Delete(ReopenFile); } catch { }   // 남은 목록은 버리고 이번에 닫히는 창으로 만든다
            SignalOthers();      // 같이 연 다른 창도 닫게 한다
            var forms = new List<Form>();
            foreach (Form f in Application.OpenForms) if (f is AppForm) forms.Add(f);
            foreach (Form f in forms) f.Close();
        }

        /// <summary>
        /// GABYEOUN_UPDATE_DRYRUN names a file that receives the intended actions, and no process
        /// is started when it is set.
        /// </summary>
        public static void ApplyOnExit()   // 창이 다 닫힐 때 설치를 시작하고 문서를 다시 연다
        {
            string dryrun = Environment.GetEnvironmentVariable("GABYEOUN_UPDATE_DRYRUN");
            // A process that only followed adds its documents. It restarts itself only if it had
            // documents and more than 60 seconds passed since the signal.
            if (follow && !relaunch)
            {
                AppendReopen();
                Log("따라 닫음: 다시 열 목록에 추가 " + (reopen.Count > 0 ? string.Join(" | ", reopen.ToArray()) : "없음"));
                if (reopen.Count > 0 && (DateTime.Now - followAt).TotalSeconds > 60 && dryrun == null)
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--relaunch") { UseShellExecute = false }); } catch { }
                return;
            }
            bool haveExe = ready != null && File.Exists(ready), haveWeb = readyWeb != null && File.Exists(readyWeb);
            // Nothing happens unless a verified file still exists and the user chose install in
            // this process.
            if (!haveExe && !haveWeb || !relaunch) { if (dryrun != null) File.AppendAllText(dryrun, "설치 안 함\n", Encoding.UTF8); return; }
            AppendReopen();
            Log("설치 시작: " + ReadyVersion + (haveExe ? " 설치 파일" : "") + (haveWeb ? " 화면 묶음 " + readyWebVersion : "") + " / 다시 열 파일 " + (reopen.Count > 0 ? string.Join(" | ", reopen.ToArray()) : "없음"));
            // The bundle is unpacked before the installer starts, and a failed unpack still lets
            // the installer run.
            string packed = haveWeb ? Unpack() : null;      // 화면 묶음을 받았으면 먼저 푼다

            if (haveExe)
            {
                if (dryrun != null)
                    File.AppendAllText(dryrun, (haveWeb ? "화면 묶음: " + (packed != null ? "풂 " + readyWebVersion : "실패") + "\n" : "") + "실행: " + Path.GetFileName(ready) + " --update --run\n다시 열 문서: " + string.Join(" | ", reopen.ToArray()) + "\n", Encoding.UTF8);
                else { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ready, "--update --run") { UseShellExecute = false, CreateNoWindow = true }); }
                    // The windows are already closed: without an installer, relaunch so the documents reopen.
                    catch (Exception ex) { Log("설치 파일 실행 실패: " + ex.Message); try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--relaunch") { UseShellExecute = false }); } catch { } } }
            }
            else
            {
                // 화면만 바뀌었으면 설치 없이 바로 다시 켠다
                string mode = packed != null ? " --after-update" : " --relaunch";
                // Without a new installer, a successful unpack relaunches with --after-update, and
                // a failed one with --relaunch.
                if (dryrun != null) File.AppendAllText(dryrun, "화면 묶음: " + (packed != null ? "풂 " + readyWebVersion : "실패") + "\n다시 켬: " + Info.ExeName + " " + mode.Trim() + "\n다시 열 문서: " + string.Join(" | ", reopen.ToArray()) + "\n", Encoding.UTF8);
                else
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, mode.Trim()) { UseShellExecute = false }); } catch { }
                    Log("다시 켬: " + mode.Trim());
                }
            }
        }
    }
}
