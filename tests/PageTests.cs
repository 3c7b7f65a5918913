// The page half of the bridge (bridge.js) with the stand-in page, in real windows: each test opens an
// AppForm on files, waits for its Bridge's PageReady and drives the page with ExecuteScriptAsync.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace PdfWeb.Tests {
  public class PageTests {
    static string Doc(string dir, string name, string text) {
      var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p;
    }

    // Opens a window on files, runs body once its page is up, and closes it (dropping the page's
    // document first, so a failed test never waits on a save prompt).
    static void With(string[] files, Func<AppForm, Task> body) {
      Ui.Run(async () => {
        // The window gets the launch files as its list, as if they came from the command line.
        var f = new AppForm(files.ToList());
        try {
          f.Show();
          // Waits up to 60 s for the form's current Bridge (f.Cur) to report PageReady before body
          // runs.
          await Ui.Until(() => f.Cur != null && f.Cur.PageReady, 60, "page ready");
          await body(f);
        } finally {
          if (!f.IsDisposed) {
            // Errors are swallowed here so a page that is already gone cannot keep the window from
            // closing.
            try { await Ui.Core(f).ExecuteScriptAsync("window.__liteDoc=null"); } catch { }
            f.Close();
            // Close is asynchronous in effect; the next test starts only after the form is
            // disposed, waiting up to 30 s.
            await Ui.Until(() => f.IsDisposed, 30, "window closed");
          }
        }
      });
    }

    // Evaluates a page expression until it gives want, failing after 30 s.
    static async Task Expect(AppForm f, string js, object want) {
      // got keeps the last value so the final Assert.Equal reports it after a timeout.
      object got = null;
      for (var t = DateTime.Now; (DateTime.Now - t).TotalSeconds < 30; await Task.Delay(200)) {
        var r = await Ui.Core(f).ExecuteScriptAsync(js);   // Mono's serializer refuses a bare null
        // The JSON result is turned into a .NET value and compared with Equals, so want must be of
        // the same type: "1" gives int 1, "true" gives bool true, and "\"x\"" gives the string x.
        if (Equals(got = r == "null" ? null : new JavaScriptSerializer().DeserializeObject(r), want)) return;
      }
      Assert.Equal(want, got);
    }

    // The page shows the first launch file (the one Bridge keeps as LastFile): a PDF, drawn by pdfjs-dist into a canvas.
    [Fact]
    public void LaunchFilesReachThePage() {
      var d = Ui.Dir("launch");
      string pdf = Ui.Pdf(Path.Combine(d, "a.pdf"), "Hello"), notes = Doc(d, "notes.txt", "첫 줄\n둘째 줄");
      With(new[] { pdf, notes }, async f => {
        // Counts canvases under #pages that hold at least one pixel with a red, green or blue
        // value under 100 (i % 4 < 3 skips alpha), so a blank canvas does not count; exactly one
        // must show ink.
        await Expect(f, "[...document.querySelectorAll('#pages canvas')].filter(c => c.getContext('2d')" +
          ".getImageData(0, 0, c.width, c.height).data.some((v, i) => i % 4 < 3 && v < 100)).length", 1);
        Assert.Equal(pdf, f.Cur.LastFile);
        // The PDF is shown, so the title is its file name and the text area stays hidden.
        await Expect(f, "document.title + '|' + $('text').hidden", "a.pdf|true");
        // Both launch files reach the recent list, the PDF first and the text file after it.
        await Expect(f, "recent().slice(0,2).join('|')", pdf + "|" + notes);
      });
    }

    [Fact]
    public void TitleIconAndThemeReachTheForm() {
      var d = Ui.Dir("title");
      // The a.pdf here holds only a PDF header; the test needs only its name for the caption.
      With(new[] { Doc(d, "a.pdf", "%PDF-1.4"), Doc(d, "notes.txt", "x") }, async f => {
        // The form's caption is the page title followed by " - 가벼운 PDF", and it follows later
        // title changes too.
        await Ui.Until(() => f.Text == "a.pdf - 가벼운 PDF", 30, "caption from the page");
        await Ui.Core(f).ExecuteScriptAsync("document.title='새 제목'");
        await Ui.Until(() => f.Text == "새 제목 - 가벼운 PDF", 30, "caption follows");
        // The form's background and the icon pixel at (2,2) are compared as ARGB values, so the
        // alpha channel must match as well.
        Assert.Equal(ColorTranslator.FromHtml("#eef1f6").ToArgb(), f.BackColor.ToArgb());
        Assert.Equal(Color.FromArgb(0x0a, 0x66, 0xd8).ToArgb(), f.Icon.ToBitmap().GetPixel(2, 2).ToArgb());
      });
    }

    [Fact]
    public void SaveBackWritesTheFile() {
      var notes = Doc(Ui.Dir("save"), "notes.txt", "old");
      With(new[] { notes }, async f => {
        await Expect(f, "$('text').value", "old");
        // Edited, then Ctrl+S as AppForm's close prompt sends it.
        await Ui.Core(f).ExecuteScriptAsync("$('text').value='새 내용';$('text').dispatchEvent(new Event('input'));" +
          "$('text').dispatchEvent(new KeyboardEvent('keydown',{key:'s',code:'KeyS',ctrlKey:true,bubbles:true}))");
        await Ui.Until(() => File.ReadAllText(notes) == "새 내용", 30, "saved back");
        // After the write, the document must count as clean again.
        await Expect(f, "__liteDoc.isClean()", true);
      });
    }

    [Fact]
    public void SaveBackIntoAGoneFolderGivesNoModificationAllowedError() {
      var d = Ui.Dir("gone");
      With(new[] { Doc(d, "notes.txt", "x") }, async f => {
        await Expect(f, "$('text').value", "x");
        // The folder and the file are gone before the write starts.
        Directory.Delete(d, true);
        // A successful write ends in "ok"; a failure is reduced to its error name, so the check
        // compares names only.
        await Ui.Core(f).ExecuteScriptAsync("doc.handle.createWritable().then(async w=>{await w.write('y');await w.close();return 'ok'})" +
          ".catch(e=>e.name).then(r=>window.__r=r)");
        await Expect(f, "window.__r", "NoModificationAllowedError");
      });
    }

    [Fact]
    public void SaveAsWritesANewFile() {
      var to = Ui.Dir("saveas");
      With(new[] { Doc(Ui.Dir("src"), "notes.txt", "내용") }, async f => {
        await Expect(f, "$('text').value", "내용");
        // AutoSaveDir makes Save As write into to; afterwards the handle must point at the new
        // file.
        f.Cur.AutoSaveDir = to;
        await Ui.Core(f).ExecuteScriptAsync("$('saveAs').click()");
        var p = Path.Combine(to, "notes.txt");
        await Ui.Until(() => File.Exists(p) && File.ReadAllText(p) == "내용", 30, "saved as");
        await Expect(f, "doc.handle.path", p);
      });
    }

    [Fact]
    public void InputPickDeliversTheFiles() {
      var d = Ui.Dir("pick");
      string a = Doc(d, "a.txt", "가"), b = Doc(d, "b.txt", "나"), asked = null;
      With(new string[0], async f => {
        // AutoPick replaces the file chooser: it records what the page asked for and hands back
        // both files.
        f.Cur.AutoPick = (accept, multi) => { asked = accept + " " + multi; return new[] { a, b }; };
        await Ui.Core(f).ExecuteScriptAsync("$('pick').accept='.txt';$('pick').multiple=true;$('open').click()");
        // Each Hangul syllable is 3 bytes in UTF-8, the encoding File.WriteAllText uses when none
        // is given, so both sizes are 3.
        await Expect(f, "[...$('pick').files].map(x=>x.name+':'+x.size).join(' ')", "a.txt:3 b.txt:3");
        // The text area shows the first picked file.
        await Expect(f, "$('text').value", "가");
        // multi is a bool, so it prints as "True".
        Assert.Equal(".txt True", asked);
      });
    }

    [Fact]
    public void OpenPathOpensOrFails() {
      var d = Ui.Dir("path");
      string p = Doc(d, "p.txt", "경로"), other = Doc(d, "q.txt", "열지 않음"), missing = Path.Combine(d, "없음.txt");
      With(new[] { p }, f => Expect(f, "$('text').value", "경로"));   // an earlier window showed p: it may come back by path
      With(new string[0], async f => {
        await Ui.Core(f).ExecuteScriptAsync("PDFWEB_LITE.openPath(" + new JavaScriptSerializer().Serialize(other) + ")");
        await Expect(f, "$('status').textContent", "열 수 없습니다: " + other);   // never handed to a page
        await Ui.Core(f).ExecuteScriptAsync("PDFWEB_LITE.openPath(" + new JavaScriptSerializer().Serialize(p) + ")");
        await Expect(f, "$('text').value", "경로");
        await Ui.Core(f).ExecuteScriptAsync("PDFWEB_LITE.openPath(" + new JavaScriptSerializer().Serialize(missing) + ")");
        await Expect(f, "$('status').textContent", "열 수 없습니다: " + missing);
        // The failed opens leave LastFile at p, the last file that did open.
        Assert.Equal(p, f.Cur.LastFile);
      });
    }

    [Fact]
    public void UpdateCardAnswersReachChoose() {
      var U = typeof(Updater);
      // Writes a private static field of Updater by name; the finally uses it to put every changed
      // field back.
      Action<string, object> set = (n, v) => U.GetField(n, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);
      var skipFile = Path.Combine(Info.DataDir, "update-skip.txt");
      const string card = "document.getElementById('gb-update')";
      try {
        With(new[] { Doc(Ui.Dir("upd"), "u.txt", "u") }, async f => {
          Updater.ReadyVersion = "9.9.9";
          // Posts the update notice to the page as JSON, which shows it as the gb-update card.
          f.Cur.PostJson(Updater.Notice("9.9.9", "2030.01.01"));
          await Expect(f, card + "?.shadowRoot.textContent.includes('새 버전 9.9.9 (2030.01.01)')", true);
          await Ui.Core(f).ExecuteScriptAsync(card + ".shadowRoot.querySelector('[data-a=skip]').click()");
          // Skip must write the version into update-skip.txt under Info.DataDir, and the card must
          // go away.
          await Ui.Until(() => File.Exists(skipFile) && File.ReadAllText(skipFile) == "9.9.9", 30, "skip remembered");
          await Expect(f, card + "===null", true);
          // With an installer ready, 설치 starts the install: every window closes.
          set("ready", skipFile);
          // An empty date still brings the card back.
          f.Cur.PostJson(Updater.Notice("9.9.9", ""));
          await Expect(f, card + "!==null", true);
          await Ui.Core(f).ExecuteScriptAsync(card + ".shadowRoot.querySelector('[data-a=install]').click()");
          await Ui.Until(() => f.IsDisposed, 30, "windows closed for the install");
          Assert.True(Updater.Relaunching);
        });
      } finally {
        // Resets relaunch, answered and skip to false, ready to null and ReadyVersion, and deletes
        // the skip file, so later tests start from an Updater with no update pending.
        foreach (var n in new[] { "relaunch", "answered", "skip" }) set(n, false);
        set("ready", null); Updater.ReadyVersion = null; File.Delete(skipFile);
      }
    }
  }
}
