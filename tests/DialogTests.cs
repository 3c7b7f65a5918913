/*
 * Checks how UiDialog sizes its client width from its button row: a probe dialog with one line of
 * text and the given buttons must be 480 wide when the row is narrow, 680 when the row is wider,
 * and the row's width between.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PdfWeb.Tests {
  public class DialogTests {
    class Probe : UiDialog {
      public Probe(params string[] buttons) : base("시험") {
        SetContent(new Control[] { Text("내용") }, null, buttons.Select(b => new UiButton(b, false)).ToArray());
      }
      /// <summary>
      /// The row width the test expects: each button's width plus 10, plus 56 overall.
      /// </summary>
      public int Need() { return Controls.OfType<UiButton>().Sum(b => b.Width + 10) + 56; }
    }

    [Fact]
    public void ButtonRowWidthStaysBetween480And680() {
      Ui.Run(async () => {
        using (var two = new Probe("취소", "확인")) {
          two.Show();
          Assert.Equal(480, two.ClientSize.Width);
          Assert.True(two.Need() < 480);
        }
        using (var wide = new Probe(new string('가', 30), new string('나', 30), new string('다', 30))) {
          wide.Show();
          Assert.True(wide.Need() > 680);
          Assert.Equal(680, wide.ClientSize.Width);
        }
        using (var mid = new Probe(new string('가', 12), new string('나', 12), new string('다', 12))) {
          mid.Show();
          Assert.Equal(Math.Max(480, Math.Min(680, mid.Need())), mid.ClientSize.Width);
        }
      });
    }
  }
}
