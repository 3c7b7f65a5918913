/*
 * Each window shows one document in its own WebView2, and a Bridge object drives the page inside
 * it. When the window is first shown, Attach builds the Bridge and hooks renderer failures to
 * Recover, which either reloads the page or rebuilds the control. Un-minimizing, activation,
 * resume from sleep, unlock and display changes all lead to Repaint, which nudges the WebView2
 * controller reached by reflection. A named event tied to the shown file lets another launch bring
 * this window forward. Closing is cancelled once so OnClosing can query page scripts, save or drop
 * drafts and record relaunch state with Updater, and then Close is called again with closeOk set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PdfWeb {
    // 이 파일을 연 하나의 창. 창마다 자기 WebView(자기 뷰어)를 따로 가진다.
    // 창을 닫으면 열린 창 수를 줄이고, 마지막 창이면 프로그램을 끝낸다.
    internal class AppForm : Form {
        /// <summary>
        /// ExitThread is called on this shared context when the last window closes, so it decides
        /// when the whole program ends.
        /// </summary>
        public static readonly ApplicationContext Context = new ApplicationContext();
        /// <summary>
        /// Live window count shared by every AppForm: raised in the constructor and lowered on
        /// FormClosed.
        /// </summary>
        private static int open;
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);

        private WebView2 view;
        private readonly List<string> files;
        /// <summary>
        /// closeOk lets the second Close, issued at the end of OnClosing, pass. asking stops a
        /// second prompt while one is still awaiting.
        /// </summary>
        private bool closeOk;
        private bool asking;
        /// <summary>
        /// Handed to the first Bridge in Attach and then cleared, so a Bridge rebuilt by Recover
        /// never receives it.
        /// </summary>
        public string UpdDraft;
        private bool wasMin;
        /// <summary>
        /// Time of the last full repaint, used for the 1500 ms throttle. Kicks counts the full
        /// repaints that actually ran.
        /// </summary>
        private DateTime lastKick;
        public int Kicks;
        private Bridge cur;
        /// <summary>
        /// Named event for the file currently held, its thread-pool wait registration, and the path
        /// it was built for. HoldFile replaces all three together.
        /// </summary>
        private System.Threading.EventWaitHandle fileEv;
        private System.Threading.RegisteredWaitHandle fileWait;
        private string fileEvPath;
        private bool fileWatching;
        /// <summary>
        /// Set while Recover runs so that repeated failure events do not rebuild the control twice
        /// at once.
        /// </summary>
        private bool recovering;
        // WebView2는 창이 화면에 있어야 제대로 그리므로 숨기던 창을 보여줄 때만 만든다.
        public AppForm(List<string> files) : this(files, null, null, null) {}
        public AppForm(List<string> files, CoreWebView2Environment env, CoreWebView2NewWindowRequestedEventArgs popup, CoreWebView2Deferral deferral) {
            this.files = files; open++;
            FormClosed += delegate { if (--open <= 0) Context.ExitThread(); };
            Text = files.Count > 0 ? Path.GetFileName(files[0]) + " - " + Info.AppName : Info.AppName;
            // 창 아이콘 - 실행 파일에 넣어 둔 아이콘을 쓴다.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            var a = Screen.PrimaryScreen.WorkingArea;
            // The window is capped at 1360x900 but never exceeds the working area. A 1280x720 area
            // gives 1280x720, and a 1920x1040 area gives 1360x900.
            Size = new Size(Math.Min(1360, a.Width), Math.Min(900, a.Height));
            StartPosition = popup != null ? FormStartPosition.WindowsDefaultLocation : FormStartPosition.CenterScreen; // 팝업창은 Windows가 자리를 잡는다
            // 배경색도 채운다. 안 그러면 갓 만든 WebView 자리가 설정 전까지 바탕이 비쳐 보여 흰색 화면이 잡힌다
            BackColor = Color.FromArgb(245, 246, 248);
            view = new WebView2 { Dock = DockStyle.Fill,
                DefaultBackgroundColor = BackColor };
            Controls.Add(view);
            // The 1.5 s wait gives the page time to lay out before a full repaint. The deferral is
            // completed in finally, even on failure, so a popup request is never left pending.
            Shown += async delegate { try { await Attach(env, popup); await System.Threading.Tasks.Task.Delay(1500); Repaint(true); } catch (Exception ex) { UiDialog.Tell(this, "화면을 열지 못했습니다", "'Microsoft Edge WebView2 런타임'이 설치돼 있는지 확인해 주세요.\n\n" + ex.Message); Close(); } finally { if (deferral != null) deferral.Complete(); } };
            // 닫을 때 바뀐 내용이 있으면 저장할지 묻는다(저장·버리기·취소).
            FormClosing += OnClosing;
            // 창 핸들이 생기면 같은 파일 감시를 시작한다.
            HandleCreated += delegate { WatchSameFile(); };
            // 최소화 중에는 창 크기가 이전 창의 상태를 보고할 수 있으므로 멈추고 있다가, 창이 펼쳐질 때 다시 그린다
            Resize += delegate {
                // Only the first Resize after a minimize triggers a full repaint. wasMin is
                // cleared so later resizes do not.
                if (WindowState == FormWindowState.Minimized) { wasMin = true; return; }
                if (wasMin) { wasMin = false; Repaint(true); }
            };
            // 절전·화면잠금 복귀 뒤에는 다시 그리게 한다. 흰 화면이 남는 일이 가끔 있어서이다.
            Activated += delegate { Repaint(false); };
            // Resume and unlock or connect session switches only schedule a delayed repaint
            // through Later. Other power modes and switch reasons are ignored.
            Microsoft.Win32.PowerModeChangedEventHandler pm = delegate(object s, Microsoft.Win32.PowerModeChangedEventArgs e) { if (e.Mode == Microsoft.Win32.PowerModes.Resume) Later(); };
            Microsoft.Win32.SessionSwitchEventHandler ss = delegate(object s, Microsoft.Win32.SessionSwitchEventArgs e) { if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock || e.Reason == Microsoft.Win32.SessionSwitchReason.ConsoleConnect || e.Reason == Microsoft.Win32.SessionSwitchReason.RemoteConnect) Later(); };
            EventHandler dc = delegate { Later(); }; // 창이 모니터를 옮기면 비율이 달라지며 화면이 튈 수 있다
            Microsoft.Win32.SystemEvents.PowerModeChanged += pm;
            Microsoft.Win32.SystemEvents.SessionSwitch += ss;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += dc;
            // SystemEvents events are static, so these handlers must be removed on close or they
            // would keep referring to a closed form.
            FormClosed += delegate { Microsoft.Win32.SystemEvents.PowerModeChanged -= pm; Microsoft.Win32.SystemEvents.SessionSwitch -= ss; Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= dc; };
        }
        // WebView2 내부 컨트롤러(다시 그리게 할 때 쓴다). 비공개 필드라 못 얻으면 조용히 넘긴다.
        private static readonly System.Reflection.FieldInfo CtlField = typeof(WebView2).GetField("_coreWebView2Controller", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private CoreWebView2Controller Ctl() {
            // Returns null if the field is missing, the view is not initialized, or reading it
            // throws. Every caller treats null as "skip".
            try { return CtlField != null ? CtlField.GetValue(view) as CoreWebView2Controller : null; } catch { return null; }
        }
        // 절전·화면잠금 복귀 직후에는 잠깐 기다린 뒤 다시 그린다
        private void Later() {
            // BeginInvoke puts the delayed repaint on the UI thread. The catch covers a form whose
            // handle is gone.
            try { BeginInvoke(new Action(async delegate { await System.Threading.Tasks.Task.Delay(700); Repaint(true); })); } catch {}
        }

        // 보이는 영역 바로잡기. 화면을 그리지 못하면 창의 보이는 부분을 줄였다 되돌려 풀게 한다.
        // 절전이나 화면 잠금 복귀 직후에는 마우스가 움직이지 않아도 흰 화면이 남는 일이 있었다 — 자식 창 모양을 다시 알려 풀어 준다
        public async void Repaint(bool full) {
            try {
                // A minimized window or one without a controller is left alone, because bounds
                // taken while minimized are not valid.
                if (IsDisposed || WindowState == FormWindowState.Minimized) return;
                var c = Ctl(); if (c == null) return;
                c.NotifyParentWindowPositionChanged();
                // A light repaint only reports the position change and re-shows a controller
                // hidden while the control is visible. It is not throttled.
                if (!full) { if (!c.IsVisible && view.Visible) c.IsVisible = true; return; }
                // 그리기 화면을 1픽셀 줄였다가 되돌려 다시 그리게 한다
                var tNow = DateTime.Now; if ((tNow - lastKick).TotalMilliseconds < 1500) return; lastKick = tNow; Kicks++; // 너무 자주 씻으면 오히려 번쩍인다
                c.IsVisible = false; c.IsVisible = true;
                var b = c.Bounds;
                // Shrinking the height by one pixel forces a redraw, which is skipped when the
                // controller is too small to shrink.
                if (b.Height > 2) {
                    c.Bounds = new Rectangle(b.X, b.Y, b.Width, b.Height - 1);
                    await System.Threading.Tasks.Task.Delay(60);
                    // The full client size is restored rather than the old bounds. This is skipped
                    // if Recover has since replaced the controller.
                    if (!IsDisposed && Ctl() == c) c.Bounds = new Rectangle(0, 0, view.ClientSize.Width, view.ClientSize.Height);
                }
            } catch {}
        }
        // 종료 확인용 - 이 창이 지금 보여 주는 파일
        public Bridge Cur { get { return cur; } }

        // 같은 파일을 두 번 여는 것을 막는다. 이 창이 보여 주는 파일 이름으로 된 이벤트를 쥐고 있다가,
        // 다른 곳에서 같은 파일을 열려고 이 이벤트를 울리면 이 창을 앞으로 꺼낸다.
        private void WatchSameFile() {
            // HandleCreated can fire again if the handle is recreated, and the flag keeps a second
            // timer from starting.
            if (fileWatching) return;
            fileWatching = true;
            // 1초마다 지금 보여 주는 파일로 이벤트를 바꿔 쥔다
            var t = new System.Windows.Forms.Timer { Interval = 1000 };
            t.Tick += delegate {
                // Follows the file the Bridge last showed, falling back to the first launch file.
                // HoldFile ignores ticks where the path has not changed.
                HoldFile(cur != null && cur.LastFile != null ? cur.LastFile : (files.Count > 0 ? files[0] : null));
            };
            t.Start();
            FormClosed += delegate { t.Stop(); t.Dispose(); HoldFile(null); };
            HoldFile(files.Count > 0 ? files[0] : null);
        }
        private void HoldFile(string path) {
            // Paths are compared without case, so the same file in different casing keeps the
            // current event. Two nulls also compare equal.
            if (string.Equals(path, fileEvPath, StringComparison.OrdinalIgnoreCase)) return;
            if (fileWait != null) { fileWait.Unregister(null); fileWait = null; }
            if (fileEv != null) { fileEv.Dispose(); fileEv = null; }
            fileEvPath = path;
            if (path == null) return;
            try {
                // Another process opening the same file builds the same name through SameFile.Name
                // and sets it. AutoReset lets each signal wake the wait once.
                fileEv = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, SameFile.Name(path));
                // The timeout of -1 never expires, and executeOnlyOnce false keeps the wait active
                // for every signal. The callback runs on the thread pool, so Kick is marshalled to
                // the UI thread.
                fileWait = System.Threading.ThreadPool.RegisterWaitForSingleObject(fileEv, delegate {
                    try { BeginInvoke(new Action(Kick)); } catch {}
                }, null, -1, false);
            } catch { fileEv = null; }
        }
        private void Kick() {
            // The window is restored before Show and Activate, and SetForegroundWindow asks
            // Windows to bring it to the front.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Show(); Activate(); SetForegroundWindow(Handle);
        }
        // WebView 프로세스가 죽었을 때: 브라우저 프로세스가 아니면 다시 불러오고, 아니면 WebView를 새로 만들어 보던 파일을 다시 연다
        private async void Recover(CoreWebView2ProcessFailedKind kind) {
            if (recovering || IsDisposed) return;
            recovering = true;
            try {
                // For a failed renderer or other non-browser process the page is reloaded in
                // place. If Reload throws, control falls through to a full rebuild.
                if (kind != CoreWebView2ProcessFailedKind.BrowserProcessExited) { try { view.CoreWebView2.Reload(); return; } catch {} }
                await System.Threading.Tasks.Task.Delay(300);
                var old = view; view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                // The new control is added and moved to the front before the old one is removed
                // and disposed, so the window always has a control to show.
                Controls.Add(view); Controls.SetChildIndex(view, 0); Controls.Remove(old); try { old.Dispose(); } catch {}
                List<string> open = null;
                // Reopens the last shown file if it still exists. Otherwise a copy of the launch
                // list is passed.
                if (cur != null && cur.LastFile != null && File.Exists(cur.LastFile)) open = new List<string> { cur.LastFile };
                await Attach(null, null, open ?? new List<string>(files));
            } catch {}
            finally { recovering = false; }
        }
        private async System.Threading.Tasks.Task Attach(CoreWebView2Environment env, CoreWebView2NewWindowRequestedEventArgs popup, List<string> open = null) {
            // Only the first window or a rebuild creates an environment. Popups reuse the one they
            // were given.
            if (env == null) env = await Bridge.CreateEnv();
            await view.EnsureCoreWebView2Async(env);
            cur = new Bridge(view.CoreWebView2, env, this, open ?? files);
            cur.UpdDraft = UpdDraft; UpdDraft = null;
            cur.TitleChanged += n => { this.Text = n + " - " + Info.AppName; };
            // 화면이 그린 창 아이콘(PNG 데이터 URL)과 바탕색을 창에도 입힌다
            cur.IconsChanged += d => { object u; if (d.TryGetValue("32", out u) || d.TryGetValue("16", out u)) try { var s = (string)u; using (var b = new Bitmap(new MemoryStream(Convert.FromBase64String(s.Substring(s.IndexOf(',') + 1))))) Icon = Icon.FromHandle(b.GetHicon()); } catch {} };
            cur.ThemeChanged += (bg, fg) => { try { BackColor = ColorTranslator.FromHtml(bg); view.DefaultBackgroundColor = BackColor; } catch {} };
            // WebView 프로세스가 죽으면 되살린다
            view.CoreWebView2.ProcessFailed += (s2, pe) => BeginInvoke(new Action(() => Recover(pe.ProcessFailedKind)));
            // Setting PDFWEB_DEVTOOLS to "1" turns on developer tools. The second argument is
            // false for popups.
            await cur.Start(Environment.GetEnvironmentVariable("PDFWEB_DEVTOOLS") == "1", popup == null);
            // The popup request is given this window's engine only after Start has finished.
            if (popup != null) { popup.NewWindow = view.CoreWebView2; popup.Handled = true; } // 새 창 = 이 창의 WebView
        }

        private async void OnClosing(object sender, FormClosingEventArgs e) {
            // If the engine never attached, there is nothing to ask about, and the close goes
            // through at once.
            if (closeOk || view.CoreWebView2 == null) return;
            // The first close is always cancelled. The real close happens later through
            // BeginInvoke.
            e.Cancel = true; if (asking) return; asking = true;
            try {
                var core = view.CoreWebView2;
                var draft = false; // 저장하지 않고 버리기로 했는지
                // 바뀐 내용이 있으면 저장·버리기·취소를 묻는다
                var clean = await core.ExecuteScriptAsync("window.__liteDoc?__liteDoc.isClean():true");
                if (clean == "false") {
                    var nm = await core.ExecuteScriptAsync("window.__liteDoc?__liteDoc.name():''");
                    // The JSON string quotes are trimmed, and an empty name falls back to a
                    // generic label.
                    var who = nm.Trim('"'); if (string.IsNullOrEmpty(who)) who = "이 문서";
                    var ans = UiDialog.AskSave(this, Info.AppName, "'" + who + "'에 바뀐 내용을 저장할까요?");
                    if (ans == DialogResult.Cancel) return;
                    draft = (ans == DialogResult.No);
                    if (ans == DialogResult.Yes) {
                        // Calls saveDoc if it exists. Otherwise it sends a synthetic Ctrl+S
                        // keydown to the focused element.
                        await core.ExecuteScriptAsync("(()=>{if(window.__fsa&&window.__fsa.saveDoc){window.__fsa.saveDoc();return}const o={key:'s',code:'KeyS',ctrlKey:true,bubbles:true,cancelable:true};(document.activeElement||document.body).dispatchEvent(new KeyboardEvent('keydown',o))})()");
                        var saved = false;
                        // 600 polls 500 ms apart is 300 s, or 5 minutes.
                        for (var i = 0; i < 600 && !saved && !IsDisposed; i++) { // 최대 5분: 저장이 끝나기를 기다림
                            await System.Threading.Tasks.Task.Delay(500);
                            saved = await core.ExecuteScriptAsync("window.__liteDoc?__liteDoc.isClean():true") == "true";
                        }
                        // Returning here leaves e.Cancel true, so the window stays open.
                        if (!saved) return; // 저장하지 못했으면 닫지 않는다
                    }
                }
                // 업데이트로 다시 시작하는 중이 아니거나 버리기를 골랐으면 쌓아 둔 초안을 버린다
                var persisted = !draft && Updater.Relaunching;
                if (!persisted) {
                    // The async page result is read by polling a window flag, because
                    // ExecuteScriptAsync does not await the page's promise.
                    await core.ExecuteScriptAsync("window.__dd=0;Promise.resolve(window.__dropDraft&&window.__dropDraft()).then(()=>window.__dd=1,()=>window.__dd=1)");
                    for (var i = 0; i < 20; i++) { // 2초까지 끝나기를 기다린다
                        var r = await core.ExecuteScriptAsync("window.__dd===1"); if (r == "true") break;
                        await System.Threading.Tasks.Task.Delay(100);
                    }
                }
                // 업데이트로 다시 시작할 때는 다시 열 파일이나 화면 임시 저장을 남긴다
                if (Updater.Relaunching) {
                    string reopenPath = null;
                    string draftState = draft ? "1" : "0";
                    string draftKey = "";
                    try { reopenPath = await DocPath(core); } catch {}
                    // 다시 열 파일이 없으면 화면 상태를 떠서 그 키를 남긴다(버리기를 골랐으면 남기지 않는다)
                    if (reopenPath == null && !draft) {
                        try {
                            // The snapshot key comes back JSON-quoted. A "-" marks no key or a
                            // failure, and an empty string means still pending.
                            await core.ExecuteScriptAsync("window.__us='';Promise.resolve(window.__updSnap?window.__updSnap():'').then(k=>window.__us=k||'-',()=>window.__us='-')");
                            for (var i = 0; i < 100; i++) { // 10초까지 끝나기를 기다린다
                                var snap = await core.ExecuteScriptAsync("window.__us||''");
                                if ((draftKey = snap.Trim('"')) != "") break;
                                await System.Threading.Tasks.Task.Delay(100);
                            }
                        } catch {}
                        if (draftKey == "-") draftKey = "";
                        // draftState "3" records that this window's snapshot key was remembered.
                        if (draftKey.Length > 0) { Updater.Remember("draft:" + draftKey); draftState = "3"; }
                    }
                    if (draftKey.Length == 0 && !draft) {
                        try {
                            // __sd goes from 0 to 1 when nothing was saved and to 2 when a draft
                            // was saved. draftState takes that raw value, and "0" after 10 s means no
                            // answer.
                            await core.ExecuteScriptAsync("window.__sd=0;Promise.resolve(window.__saveDraftNow?window.__saveDraftNow():null).then(r=>window.__sd=r?2:1,()=>window.__sd=1)");
                            for (var i = 0; i < 100; i++) {
                                var sd = await core.ExecuteScriptAsync("window.__sd"); if ((draftState = sd) != "0") break;
                                await System.Threading.Tasks.Task.Delay(100);
                            }
                            await System.Threading.Tasks.Task.Delay(400);
                        } catch {}
                    }
                    Updater.Remember(reopenPath);
                    Updater.Log("닫음: 다시 열 파일 " + (reopenPath ?? "없음(마지막 파일 " + (cur != null && cur.LastFile != null ? cur.LastFile : "없음") + ")") + " / 화면 임시 저장 " + (draftState == "3" ? "창 몫 " + draftKey : (draftState == "2" ? "함" : (draftState == "1" ? "없음" : "응답 없음")))); // 진단 기록
                }
                // Close is queued rather than called directly, so it runs after this handler
                // returns. closeOk lets that Close pass. Any error also closes.
                closeOk = true; BeginInvoke(new Action(Close));
            } catch { closeOk = true; BeginInvoke(new Action(Close)); }
            finally { asking = false; }
        }
        // 열린 문서 파일 경로(다룰 수 있는 확장자만) - 창을 닫은 뒤 다시 열 때 쓴다
        private async System.Threading.Tasks.Task<string> DocPath(CoreWebView2 core) {
            var p = cur != null ? cur.LastFile : null;
            // Returns null for a missing or deleted file, or for an extension not listed in
            // Info.Exts.
            if (p == null || !File.Exists(p) || Array.IndexOf(Info.Exts, Path.GetExtension(p).ToLowerInvariant()) < 0) return null;
            var n = await core.ExecuteScriptAsync("window.__liteDoc?__liteDoc.name():''");
            var nm = n.Trim('"');
            var t = await core.ExecuteScriptAsync("document.title");
            var ti = t.Trim('"');
            var expected = Path.GetFileNameWithoutExtension(p);
            // The page must still show this file. For p = C:\a\report.pdf, a name of "report" or
            // "report.pdf" matches, as does an empty name with a title starting "report.pdf".
            return (nm == expected || nm == Path.GetFileName(p) || (nm.Length == 0 && ti.StartsWith(Path.GetFileName(p)))) ? p : null;
        }
    }
}
