// Stand-in for the WebView2 SDK: hands the page to Debian's Chromium (headless) over the DevTools protocol.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
  // Shows the headless page by painting its screencast frames, keeps the page's viewport at the
  // control's size, and passes mouse and keys on, so a person can use the window.
  public class WebView2 : Control {
    static readonly Dictionary<Keys, string> KeyNames = new Dictionary<Keys, string> {
      { Keys.Enter, "Enter" }, { Keys.Back, "Backspace" }, { Keys.Tab, "Tab" }, { Keys.Escape, "Escape" },
      { Keys.Delete, "Delete" }, { Keys.Left, "ArrowLeft" }, { Keys.Up, "ArrowUp" }, { Keys.Right, "ArrowRight" },
      { Keys.Down, "ArrowDown" }, { Keys.Home, "Home" }, { Keys.End, "End" }, { Keys.PageUp, "PageUp" },
      { Keys.PageDown, "PageDown" },
    };
    // AppForm reads this field by reflection, as it does on the real control.
    CoreWebView2Controller _coreWebView2Controller;
    Image frame;
    int clicks;

    public WebView2() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
    }

    public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

    public CoreWebView2 CoreWebView2 {
      get { return _coreWebView2Controller != null ? _coreWebView2Controller.CoreWebView2 : null; }
    }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
      if (_coreWebView2Controller != null) return;
      var env = environment ?? await CoreWebView2Environment.CreateAsync();
      var c = await env.CreateCoreWebView2ControllerAsync(Handle);
      if (IsDisposed) { c.Close(); return; }
      _coreWebView2Controller = c;
      if (Width > 0 && Height > 0) c.Bounds = ClientRectangle;
      c.CoreWebView2.Frame = OnFrame;
      await c.CoreWebView2.Cmd("Page.startScreencast", new { format = "jpeg", quality = 90 });
    }

    void OnFrame(string jpeg) {
      if (IsDisposed) return;
      var old = frame;
      frame = Image.FromStream(new MemoryStream(Convert.FromBase64String(jpeg)));
      if (old != null) old.Dispose();
      Invalidate();
    }

    // The frame covers the page; only what lies beyond it gets the background.  (Mono's
    // OptimizedDoubleBuffer loses these paints, so the control draws straight to the window.)
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e) {
      int w = frame != null ? frame.Width : 0, h = frame != null ? frame.Height : 0;
      if (frame != null) e.Graphics.DrawImage(frame, 0, 0, w, h);
      using (var b = new SolidBrush(BackColor)) {
        e.Graphics.FillRectangle(b, w, 0, Width, Height);
        e.Graphics.FillRectangle(b, 0, h, w, Height);
      }
    }

    protected override void OnSizeChanged(EventArgs e) {
      base.OnSizeChanged(e);
      if (_coreWebView2Controller != null && Width > 0 && Height > 0) _coreWebView2Controller.Bounds = ClientRectangle;
    }

    // ---- input ---------------------------------------------------------------
    void Send(string method, object args) {
      if (CoreWebView2 != null) CoreWebView2.Cmd(method, args);
    }

    static int Modifiers() {
      var m = ModifierKeys;
      return ((m & Keys.Alt) != 0 ? 1 : 0) | ((m & Keys.Control) != 0 ? 2 : 0) | ((m & Keys.Shift) != 0 ? 8 : 0);
    }

    void Mouse(string type, MouseEventArgs e) {
      var b = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" :
              e.Button == MouseButtons.Middle ? "middle" : "none";
      Send("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = b,
        clickCount = type == "mouseMoved" ? 0 : clicks, modifiers = Modifiers() });
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      Focus(); clicks = Math.Max(1, e.Clicks);
      Mouse("mousePressed", e); base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { Mouse("mouseReleased", e); base.OnMouseUp(e); }
    protected override void OnMouseMove(MouseEventArgs e) { Mouse("mouseMoved", e); base.OnMouseMove(e); }
    protected override void OnMouseWheel(MouseEventArgs e) {
      Send("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta,
        modifiers = Modifiers() });
      base.OnMouseWheel(e);
    }

    // Arrows, Tab and Enter belong to the page, not to the form's focus keys.
    protected override bool IsInputKey(Keys keyData) { return true; }

    // As on Windows: a raw key down and up for every key, and a char event for the text it types.
    void Key(string type, KeyEventArgs e) {
      string key;
      var k = e.KeyCode;
      if (!KeyNames.TryGetValue(k, out key))
        key = k >= Keys.A && k <= Keys.Z ? ((char)(e.Shift ? k : k + 32)).ToString() :
              k >= Keys.D0 && k <= Keys.D9 ? ((char)k).ToString() : "";
      var code = k >= Keys.A && k <= Keys.Z ? "Key" + (char)k : k >= Keys.D0 && k <= Keys.D9 ? "Digit" + (char)k : key;
      Send("Input.dispatchKeyEvent", new { type, windowsVirtualKeyCode = (int)k, key, code, modifiers = Modifiers() });
    }

    protected override void OnKeyDown(KeyEventArgs e) { Key("rawKeyDown", e); base.OnKeyDown(e); }
    protected override void OnKeyUp(KeyEventArgs e) { Key("keyUp", e); base.OnKeyUp(e); }
    protected override void OnKeyPress(KeyPressEventArgs e) {
      if (e.KeyChar >= ' ' || e.KeyChar == '\r')
        Send("Input.dispatchKeyEvent", new { type = "char", text = e.KeyChar.ToString(), modifiers = Modifiers() });
      base.OnKeyPress(e);
    }

    protected override void Dispose(bool disposing) {
      if (disposing && _coreWebView2Controller != null) { _coreWebView2Controller.Close(); _coreWebView2Controller = null; }
      base.Dispose(disposing);
    }
  }
}
