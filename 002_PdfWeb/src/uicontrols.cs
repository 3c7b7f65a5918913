/*
 * The two small controls UiDialog lays out: a flat button that sizes itself to its text, and a
 * thin progress bar. Both draw in the dialog's colours.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PdfWeb {
    // 대화상자 단추. 주 단추는 강조색 바탕에 흰 글씨, 나머지는 흰 바탕에 가는 테두리.
    internal class UiButton : Button {
        public UiButton(string text, bool primary) {
            Text = text;
            FlatStyle = FlatStyle.Flat;
            UseMnemonic = false;
            Cursor = Cursors.Hand;
            BackColor = primary ? UiDialog.Brand : Color.White;
            ForeColor = primary ? Color.White : UiDialog.Ink;
            FlatAppearance.BorderColor = primary ? UiDialog.Brand : UiDialog.Line;
            FlatAppearance.BorderSize = 1;
        }

        // 글자 너비에 좌우 여백을 더하고(최소 88), 높이는 단추 줄 높이 36에 맞춘다. 논리 픽셀에 k를 곱한다.
        public void Fit(float k) {
            int text = TextRenderer.MeasureText(Text, Font).Width;
            Size = new Size(Math.Max((int)Math.Round(88 * k), text + (int)Math.Round(36 * k)), (int)Math.Round(36 * k));
        }
    }

    // 얇은 진행 막대(0~100).
    internal class UiProgress : Control {
        int value;
        public UiProgress() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true); }
        public int Value {
            get { return value; }
            set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }
        protected override void OnPaint(PaintEventArgs e) {
            using (var back = new SolidBrush(UiDialog.Line)) e.Graphics.FillRectangle(back, ClientRectangle);
            using (var bar = new SolidBrush(UiDialog.Brand)) e.Graphics.FillRectangle(bar, 0, 0, Width * value / 100, Height);
        }
    }
}
