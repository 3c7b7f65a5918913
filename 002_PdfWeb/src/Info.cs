/*
 * Holds the product's fixed names, version and per-user paths that the installer, registration and
 * dialogs all read. Key names both the program and data folders and several registry keys, and
 * ProgOf derives each extension's file class from it.
 */
namespace PdfWeb {
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    // 제품 정체성.
    internal static class Info {
        public const string AppName = "가벼운 PDF";
        /// <summary>
        /// Also names the Software subkey holding Capabilities, the prefix of the named event used
        /// during updates, and the last part of the uninstall key.
        /// </summary>
        public const string Key = "GabyeounPDF";                 // 등록 키·설치 폴더 이름
        public const string Eul = "를";                        // 가벼운 PDF를 / 을
        public const string Eun = "는";                        // 가벼운 PDF는 / 은
        public const string Ro = "로";                         // 가벼운 PDF로 / 으로
        public const string Site = "https://app.pdf.example/index.html";
        public const string AppHost = "app.pdf.example";
        public const bool Lite = true;

        public const string Doc = "PDF";          // 파일 종류 이름
        public const string Description = "PDF 보기·편집·변환"; // 앱에 붙는 설명
        public const string Short = "PDF 보기·편집·변환";
        public const string ExtText = "";
        public const string ExeName = "GabyeounPDF.exe";         // 설치되는 실행 파일 이름
        public const string ProgId = Key + ".Document";     // 파일 종류 묶음 이름
        /// <summary>
        /// ProgOf(".pdf") returns "GabyeounPDF.pdf": the dot is kept, so each extension gets its
        /// own class name.
        /// </summary>
        public static string ProgOf(string ext) { return Key + ext; }
        public const string Publisher = "예시소프트";         // 프로그램 추가 제거 정보

        /// <summary>
        /// Written as DisplayVersion in the uninstall entry and stamped on every update log line.
        /// </summary>
        public const string Version = "1.26.1211.1016";
        public const string Date = "2026.12.11";

        // 프로그램 파일이 놓이는 곳. 관리자 권한이 필요 없는 이 사람 폴더.
        public static string InstallDir {
            // Resolves to %LOCALAPPDATA%\Programs\GabyeounPDF. Install unpacks here and recreates
            // it on every run.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Key); }
        }

        // 사용 기록처럼 프로그램이 나중에 고치는 자료가 놓이는 곳.
        public static string DataDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Key); }
        }

        // 글씨 종류는 프로그램과 설치 창이 같이 쓴다.
        public static Font UiFont(float size) { return new Font("Malgun Gothic", size); }

        // 기본 앱으로 고르게 하고 싶은 파일 종류.
        public static readonly string[] Exts = { ".pdf" };
    }
}
