/*
 * Builds a fixed-size modal dialog: a bold title, a column of content controls, a thin rule, then
 * a button row with an optional left button and right-aligned buttons. AutoScaleMode is off, and
 * Relayout places everything by hand in logical pixels multiplied by K, the screen DPI over 96,
 * after each UiButton has fitted itself. SetContent must run before showing, and OnLoad lays out
 * again. Ask, AskSave and Tell build a dialog, show it modally, dispose it and return the chosen
 * DialogResult.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace PdfWeb {
    /// <summary>
    /// 설치기에서 쓰는 대화상자. 제목, 내용, 가는 줄 아래의 단추들로 이루어진다.
    /// </summary>
    internal class UiDialog : Form {
        readonly Label title;
        UiButton left;                  // 보조 단추 — 왼쪽에 놓인다
        /// <summary>
        /// At 144 DPI K is 1.5, so Px(480) is 720.
        /// </summary>
        protected readonly float K;    // 화면 배율 — 픽셀을 놓을 때마다 곱할 값
        public static Color Brand { get { return Color.FromArgb(212, 71, 61); } } // 브랜드 강조색(빨강)
        public static readonly Color Ink = Color.FromArgb(31, 35, 40);       // 글색(근검은색) — 제목과 본문
        public static readonly Color Muted = Color.FromArgb(93, 102, 112);  // 옅은 글색(회색)
        public static readonly Color Line = Color.FromArgb(227, 229, 232);

        // 부모가 아직 보이지 않아도 컨트롤 자체의 보임 설정을 읽는 데 쓴다.
        static readonly MethodInfo GetState = typeof(Control).GetMethod("GetState", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(int) }, null);

        /// <summary>
        /// This static helper hides the inherited Form.Text property, which is why the constructor
        /// sets the caption through base.Text. Mnemonics are off, so an &amp; shows as written.
        /// </summary>
        public static System.Windows.Forms.Label Text(string t, bool small = false) {
            return new System.Windows.Forms.Label { Text = t, AutoSize = true, ForeColor = small ? Muted : Ink, Font = Info.UiFont(small ? 9.75f : 10.5f), UseMnemonic = false };
        }
        protected void SetTitle(string t) { title.Text = t; }

        readonly Panel rule = new Panel { Height = 1, BackColor = Line };
        Control[] content = new Control[0];
        UiButton[] right = new UiButton[0];

        public UiDialog(string heading) {
            base.Text = Info.AppName;
            AutoScaleMode = AutoScaleMode.None;
            Font = Info.UiFont(10.5f);
            // Reads the screen DPI once from a temporary Graphics; K stays fixed for the dialog's
            // lifetime.
            using (Graphics g = CreateGraphics()) K = g.DpiX / 96f;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White;
            ShowInTaskbar = true;
            title = new Label { Text = heading, AutoSize = true, ForeColor = Ink, Font = new Font("Malgun Gothic", 13.5f, FontStyle.Bold), UseMnemonic = false };
            Controls.Add(title);
            Controls.Add(rule);
            // Disposing a control leaves its font alone: free the dialog's own and its text labels'.
            Disposed += delegate { title.Font.Dispose(); Font.Dispose(); foreach (Control c in content) if (c is Label) c.Font.Dispose(); };
        }

        /// <summary>내용을 넣고 보조(왼쪽)·오른쪽 단추들을 둔 뒤 모양을 맞춘다.</summary>
        protected void SetContent(Control[] items, UiButton leftButton, UiButton[] rightButtons) {
            // Controls are added before Relayout so their preferred sizes can be measured. The
            // arrays are kept for every later Relayout.
            content = items; left = leftButton; right = rightButtons;
            foreach (Control c in items) Controls.Add(c);
            if (left != null) Controls.Add(left);
            foreach (UiButton b in right) Controls.Add(b);
            Relayout();
        }

        int Px(float v) { return (int)Math.Round(v * K); }

        /// <summary>
        /// Visible reads false for any control whose parent is not shown yet, as during SetContent
        /// before ShowDialog. The flag read through GetState follows the control's own setting
        /// instead.
        /// </summary>
        public static bool On(Control c) {
            try { if (GetState != null) return (bool)GetState.Invoke(c, new object[] { 2 }); } catch { }
            return c.Visible;
        }

        protected override void OnLoad(EventArgs e) {
            // Lays out again just before the form first appears, now that the form has been
            // created.
            Relayout();
            base.OnLoad(e);
        }

        // 단추 너비에 맞춰 창 너비를 정하고 제목·내용·줄·단추를 위에서 아래로 놓는다.
        protected void Relayout() {
            int width = Px(480);
            foreach (UiButton b in right) b.Fit(K);
            if (left != null) left.Fit(K);

            // Width covers the two 28-pixel side margins plus each visible button and its gap,
            // kept between 480 and 680. With two 100-wide buttons at K = 1, need is 276 and width
            // 480; with three 200-wide buttons, need is 686 and width 680.
            int need = Px(56) + (left != null && On(left) ? left.Width + Px(24) : 0);
            foreach (UiButton b in right) if (On(b)) need += b.Width + Px(10);
            width = Math.Max(width, Math.Min(Px(680), need));

            SuspendLayout();
            int x = Px(28), y = Px(24), inner = width - Px(56);
            title.MaximumSize = new Size(inner, 0);
            title.Location = new Point(x, y);
            y += title.PreferredHeight + Px(16);

            foreach (Control c in content) {
                if (!On(c)) continue;
                Label label = c as Label;
                if (label != null) {
                    label.MaximumSize = new Size(inner, 0);
                    // Empty labels take no vertical space.
                    if (string.IsNullOrEmpty(label.Text)) continue;
                }
                if (c is UiProgress) c.Size = new Size(inner, Px(6));
                c.Location = new Point(x, y);
                // Muted, smaller labels get 14 pixels below them; everything else gets 12.
                y += (label != null ? label.PreferredHeight : c.Height) + Px(label != null && label.ForeColor == Muted ? 14 : 12);
            }

            y += Px(12);
            rule.Location = new Point(0, y);
            rule.Width = width;
            y += 1 + Px(16);

            int bx = width - Px(28);
            // Places buttons from the right edge leftward, so the array's last button ends up
            // rightmost. Ask passes cancel then ok, putting ok on the right.
            for (int i = right.Length - 1; i >= 0; i--) {
                UiButton b = right[i];
                if (!On(b)) continue;
                bx -= b.Width;
                b.Location = new Point(bx, y);
                bx -= Px(10);
            }
            if (left != null) left.Location = new Point(Px(28), y);
            // 36 is the button row height and 20 the bottom margin.
            y += Px(36) + Px(20);

            // The window height comes from the final y, so it follows the content.
            ClientSize = new Size(width, y);
            ResumeLayout();
            Invalidate();
        }

        public static bool Ask(IWin32Window owner, string heading, string text, string yes, string no) {
            using (UiDialog d = new UiDialog(heading)) {
                UiButton ok = new UiButton(yes, true) { DialogResult = DialogResult.OK };
                UiButton cancel = new UiButton(no, false) { DialogResult = DialogResult.Cancel };
                d.AcceptButton = ok;
                d.CancelButton = cancel;
                d.SetContent(new Control[] { Text(text) }, null, new UiButton[] { cancel, ok });
                // True only for OK; Esc or the close box yields Cancel and so false.
                return (owner == null ? d.ShowDialog() : d.ShowDialog(owner)) == DialogResult.OK;
            }
        }

        public static DialogResult AskSave(IWin32Window owner, string heading, string text) {
            using (UiDialog d = new UiDialog(heading)) {
                UiButton save = new UiButton("저장", true) { DialogResult = DialogResult.Yes };
                UiButton discard = new UiButton("저장 안 함", false) { DialogResult = DialogResult.No };
                UiButton cancel = new UiButton("취소", false) { DialogResult = DialogResult.Cancel };
                d.AcceptButton = save;
                d.CancelButton = cancel;
                d.SetContent(new Control[] { Text(text) }, null, new UiButton[] { cancel, discard, save });
                // Yes to save and No to discard. Cancel comes from the cancel button, Esc or
                // closing the window.
                return owner == null ? d.ShowDialog() : d.ShowDialog(owner);
            }
        }

        public static void Tell(IWin32Window owner, string heading, string text) {
            using (UiDialog d = new UiDialog(heading)) {
                UiButton ok = new UiButton("확인", true) { DialogResult = DialogResult.OK };
                d.AcceptButton = ok;
                // The single button is both accept and cancel, so Enter and Esc both close the
                // dialog.
                d.CancelButton = ok;
                d.SetContent(new Control[] { Text(text) }, null, new UiButton[] { ok });
                if (owner == null) d.ShowDialog();
                else d.ShowDialog(owner);
            }
        }
    }
}
