/*
 * The installer window Setup.Run shows without flags: what is installed and where, the desktop
 * shortcut choice, then Setup.Install off the UI thread with its progress in the bar. After a
 * successful install the buttons turn into 기본 앱으로 설정 and 닫기; a failure is told and the
 * window stays for another try.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfWeb {
    internal class SetupForm : UiDialog {
        readonly CheckBox desktop = new CheckBox { Text = "바탕화면에 바로 가기 만들기", Checked = true, AutoSize = true, ForeColor = Ink };
        readonly UiProgress progress = new UiProgress { Visible = false };
        readonly Label status = Text("", true);
        readonly UiButton cancel = new UiButton("취소", false);
        readonly UiButton install = new UiButton("설치", true);
        readonly UiButton close = new UiButton("닫기", true) { Visible = false };
        readonly UiButton defaults = new UiButton("기본 앱으로 설정", false) { Visible = false };

        public SetupForm() : base(Info.AppName + " 설치") {
            Label note = Text(Setup.WebView2Version() == null ? "Microsoft Edge WebView2 런타임이 있어야 화면을 볼 수 있습니다." : "", true);
            AcceptButton = install;
            CancelButton = cancel;
            install.Click += OnInstall;
            // Application.Run shows this window modeless, where a button's DialogResult does not close it.
            cancel.Click += delegate { Close(); };
            close.Click += delegate { Close(); };
            defaults.Click += delegate { Registration.OpenDefaultAppsSettings(); };
            SetContent(new Control[] { Text(Info.Description), Text(Info.InstallDir, true), desktop, note, progress, status },
                defaults, new UiButton[] { cancel, install, close });
        }

        async void OnInstall(object sender, EventArgs e) {
            install.Enabled = cancel.Enabled = desktop.Enabled = false;
            progress.Value = 0; progress.Visible = true;
            status.Text = "설치하는 중…";
            Relayout();
            bool withDesktop = desktop.Checked;
            try {
                await Task.Run(() => Setup.Install(withDesktop, p => BeginInvoke(new Action(() => progress.Value = p))));
                SetTitle(Info.AppName + Info.Eul + " 설치했습니다");
                status.Text = "시작 메뉴에서 " + Info.AppName + Info.Eul + " 열 수 있습니다.";
                cancel.Visible = install.Visible = false;
                close.Visible = defaults.Visible = true;
                AcceptButton = CancelButton = close;
            } catch (Exception ex) {
                progress.Visible = false;
                status.Text = "";
                install.Enabled = cancel.Enabled = desktop.Enabled = true;
                Tell(this, "설치하지 못했습니다", ex.Message);
            }
            Relayout();
        }
    }
}
