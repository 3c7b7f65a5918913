/*
 * Runs a scripted self-check inside an off-screen window and reports the result as an exit code.
 * Run builds the window, then starts a message loop; a one-shot timer launches the async body once
 * the loop is running. The body hosts a WebView2 control, hooks the picker, save folder and
 * message callbacks on a Bridge, and then drives each check by running script in the page. Most
 * checks poll with the shared until helper, append a line to log, and sometimes take a screenshot.
 * The timer handler always writes log to selftest.txt and then ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace PdfWeb {
  // 내장 시험: 화면 밖에 둔 창에 WebView2 컨트롤을 붙여 도구들을 차례로 돌리고,
  // 결과를 outDir의 selftest.txt와 화면 캡처 파일로 남긴다.
  internal static class SelfTest {
    public static int Run(string pdf, string outDir) {
      Directory.CreateDirectory(outDir);
      var log = new List<string> { };
      // Stays 1 unless the body reaches its last line, so any thrown exception gives exit code 1.
      int code = 1;
      // 보이지 않도록 창을 화면 바깥에 둔다
      var form = new Form { ShowInTaskbar = false, Size = new System.Drawing.Size(1280, 860) };
      form.StartPosition = FormStartPosition.Manual; form.Location = new System.Drawing.Point(-32000, -32000);
      // Reading Handle creates the window handle that the controller needs. The context has no
      // main form, so the form is never shown, and the loop ends only through ExitThread.
      IntPtr h = form.Handle; var ctx = new ApplicationContext(); // 컨트롤을 붙일 창 핸들을 미리 만든다
      Func<Task> body = async () => {
        var env = await Bridge.CreateEnv();
        var ctl = await env.CreateCoreWebView2ControllerAsync(h);
        ctl.Bounds = new System.Drawing.Rectangle(0, 0, 1280, 860); ctl.IsVisible = true;
        var web = ctl.CoreWebView2;
        // Runs before each document's own scripts, so errors raised while the page loads are
        // collected in __errs and reported at the end.
        await web.AddScriptToExecuteOnDocumentCreatedAsync(
          "window.__errs=[];addEventListener('error',e=>__errs.push(String(e.message)+' @'+String(e.filename||'').split('/').pop()+':'+e.lineno+':'+e.colno));addEventListener('unhandledrejection',e=>__errs.push(String(e.reason&&e.reason.message||e.reason)));");
        var b = new Bridge(web, env, form, new List<string> { Path.GetFullPath(pdf) });
        // Any file picker the page opens is answered without a dialog, always with two copies of
        // the given PDF's path.
        b.AutoPick = (accept, multi) => { log.Add("pick accept=" + accept + " multi=" + multi); return new[] { Path.GetFullPath(pdf), Path.GetFullPath(pdf) }; };
        b.AutoSaveDir = Path.GetFullPath(outDir);
        b.Message += t => log.Add("message " + t);
        // 식이 null·false·빈 문자열이 아닌 값을 낼 때까지 250ms마다 다시 실행한다(최대 sec초)
        Func<string, int, Task<string>> until = async (expr, sec) => {
          // Returns the last raw JSON result even on timeout. For example, sec=20 allows 80 tries
          // with about 20 seconds of delays, and if the value never appears the log shows null or
          // false.
          string last = "null"; for (int i = 0; i < sec * 4; i++) { last = await web.ExecuteScriptAsync(expr); if (last != "null" && last != "false" && last != "\"\"") break; await Task.Delay(250); }
          return last;
        };
        await b.Start(false);
        // Waits up to 60 seconds for at least one canvas to appear.
        log.Add("open: " + await until("(()=>{const c=document.querySelectorAll('canvas').length;return c?('canvas '+c+' / '+document.title):false})()", 60));
        await Task.Delay(1500); await Capture(web, Path.Combine(outDir, "open.png"));
        // ─ 파일 선택: 병합 도구를 열고 <input type=file>을 클릭한다 ─
        await web.ExecuteScriptAsync(
          "PDFWeb.api.openTool('merge',[],false);setTimeout(()=>{const i=document.getElementById('fileInput');i.accept='.pdf,application/pdf';i.multiple=true;i.value='';i.onchange=()=>{window.__picked=[...i.files].map(f=>f.name+':'+f.size+':'+f.type).join(' | ')};i.click()},300)");
        // The page writes each picked file's name, size and type into __picked through the change
        // handler it installed just before.
        log.Add("pick: " + await until("window.__picked||false", 20));
        // ─ 저장: a.download 클릭으로 내려받은 파일이 폴더에 생기는지 본다 ─
        await web.ExecuteScriptAsync(
          "(()=>{const a=document.createElement('a');a.href=URL.createObjectURL(new Blob(['PDF웹 시험'],{type:'text/plain'}));a.download='저장시험.txt';document.body.append(a);a.click();a.remove()})()");
        string saved = Path.Combine(outDir, "저장시험.txt");
        // Polls up to 40 times at 250 ms, so the file has up to 10 seconds to appear.
        for (int i = 0; i < 40 && !File.Exists(saved); i++) await Task.Delay(250);
        // Waits another half second, so a file that has only just appeared is read afterwards, not
        // at the moment it is created.
        await Task.Delay(500);
        log.Add("save: " + (File.Exists(saved) ? File.ReadAllText(saved, System.Text.Encoding.UTF8) : "없음"));
        // ─ 폰트: 가상 호스트의 글꼴을 받아 오는지, 외부 인터넷 접근이 열리는지 본다 ─
        await web.ExecuteScriptAsync(
          "fetch('https://file.pdfweb.example/__fonts/malgun.ttf').then(r=>r.arrayBuffer()).then(b=>window.__font=b.byteLength).catch(e=>window.__font='x '+e.message);" +
          "fetch('https://www.google.com/').then(r=>window.__net='열림 '+r.status).catch(e=>window.__net='막힘')");
        // Reports the font's byte length, or "x" followed by the error message.
        log.Add("font: " + await until("window.__font||false", 20));
        log.Add("net: " + await until("window.__net||false", 20));
        // ─ 변환: txt2pdf에 시험 파일 1개를 넣고 결과가 나오는지 본다. 대화상자가 열리면 그 내용을 오류로 남긴다 ─
        await web.ExecuteScriptAsync(
          "window.__wm=null;(async()=>{try{const {api}=PDFWeb;const W=ms=>new Promise(r=>setTimeout(r,ms));" +
          "api.openTool('txt2pdf',[],false);await api.addFiles([new File(['한글 시험 문장'],'시험.txt',{type:'text/plain'})]);api.renderTool();await W(300);" +
          "document.querySelector('#goBtn').click();const t0=Date.now();" +
          "while(!(api.getState()&&api.getState().results)&&Date.now()-t0<60000){const d=document.querySelector('.hwui-dlg, dialog[open]');if(d)throw new Error(d.innerText.slice(0,160));await W(300)}" +
          "const R=api.getState().results;window.__wm=R&&R.files[0]?R.files[0].name+' '+R.files[0].blob.size+'B':'결과 없음'}catch(e){window.__wm='x '+e.message}})()");
        // The 70-second limit is longer than the script's own 60-second loop, so the script
        // finishes or fails before polling stops. An open dialog's text becomes the error.
        log.Add("txt2pdf: " + await until("window.__wm||false", 70));
        await Capture(web, Path.Combine(outDir, "convert.png"));
        // 최근 문서 기록
        log.Add("recent: " + await web.ExecuteScriptAsync("window.HWRecent?JSON.stringify(HWRecent.list().map(e=>e.name+' | '+e.path)):'없음'"));
        // 보기 탭에서 문서를 닫고 최근 문서 목록의 줄 수를 센다
        await web.ExecuteScriptAsync("(async()=>{const W=ms=>new Promise(r=>setTimeout(r,ms));const f=document.querySelector('.fam-tab[data-tab=\"view\"]');if(f)f.click();await W(400);const b=[...document.querySelectorAll('.fam-ribbon button')].find(x=>x.textContent.trim()==='닫기');if(b)b.click();await W(600);const r=document.querySelector('#viewRecent > div');window.__rh=r&&r.shadowRoot?r.shadowRoot.querySelectorAll('li').length+'줄':'없음'})()");
        log.Add("recent-home: " + await until("window.__rh||false", 10));
        await Capture(web, Path.Combine(outDir, "recent.png"));
        // 업데이트: 주소가 환경 변수로 주어지면 확인을 돌리고, 준비된 버전이 있으면 알림 카드가 뜨는지 본다
        if (Environment.GetEnvironmentVariable("GABYEOUN_UPDATE_URL") != null) {
          // The check runs on a pool thread so the UI thread stays free, and a failure is logged
          // instead of stopping the test.
          try { log.Add("update: " + await Task.Run(() => Updater.Check())); }
          catch (Exception e) { log.Add("update: x " + e.Message); }
        }
        // This is checked even when no update check ran above, so any ready version already set
        // triggers the notice-card check.
        if (Updater.ReadyVersion != null) {
          b.PostJson(
            Updater.Notice(Updater.ReadyVersion, Updater.ReadyDate));
          log.Add("card: " + await until(
            "(()=>{const h=document.getElementById('gb-update');return h?h.shadowRoot.textContent.replace(/\\s+/g,' ').trim().slice(0,120):false})()",
            10));
          await Capture(web, Path.Combine(outDir, "update.png"));
        }
        log.Add("errors: " + await web.ExecuteScriptAsync("JSON.stringify(window.__errs)"));
        // Timeouts in until and failed captures never throw, so reaching this line does not mean
        // every check succeeded.
        ctl.Close(); code = 0;
      };
      // 메시지 루프가 돈 뒤에 본문을 시작하고, 끝나면 기록을 쓰고 루프를 끝낸다
      var timer = new Timer { Interval = 10 };
      // Stopping on the first tick makes the body run only once. The log is written whether or not
      // the body threw, before the loop exits and Run returns code.
      timer.Tick += async (x, y) => { timer.Stop(); try { await body(); } catch (Exception e) { log.Add("오류: " + e); } File.WriteAllLines(Path.Combine(outDir, "selftest.txt"), log, System.Text.Encoding.UTF8); ctx.ExitThread(); };
      timer.Start();
      Application.Run(ctx);
      return code;
    }
    /// <summary>
    /// Failures are swallowed, so a missing screenshot never changes the exit code.
    /// </summary>
    static async Task Capture(CoreWebView2 core, string path) {
      try { using (var fs = File.Create(path)) await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs); }
      catch { } // 실패해도 시험은 이어 간다(화면 파일만 빠진다)
    }
  }
}
