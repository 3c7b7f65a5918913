/*
 * Holds the fixed product settings that registration, update and window code read. The name
 * strings, registry key, executable name and extension list are all consumed by string
 * concatenation elsewhere. The two directory properties derive per-user paths under
 * LocalApplicationData.
 */
using System.Drawing;
using System.IO;
namespace PdfWeb
{
    internal static class Info
    {
        // ===== 제품에 따라 바꾸는 부분 =====
        public const string AppName = "가벼운 PDF";
        public const string Key = "GabyeounPDF";
        public const string Eul = "를", Eun = "는", Ro = "로";
        public const string Site = "https://app.pdf.example/index.html";
        public const string AppHost = "app.pdf.example";
        public const bool Lite = true;
        public const string Doc = "PDF";
        public const string Description = "PDF 보기·편집·변환";
        public const string Short = "PDF 보기·편집·변환";
        public const string ExtText = "";
        public const string ExeName = "GabyeounPDF.exe";
        /// <summary>
        /// Each entry must keep its leading dot, because ProgOf and the registry paths append it as
        /// is and the icon lookup trims it off.
        /// </summary>
        public static readonly string[] Exts = { ".pdf" };
        public const string ProgId = Key + ".Document";
        public const string Publisher = "예시소프트";
        public const string Version = "1.26.1211.1016";
        public const string Date = "2026.12.11";

        /// <summary>
        /// Joins Key and the extension directly, so ".pdf" becomes Key followed by ".pdf" with no
        /// extra separator.
        /// </summary>
        public static string ProgOf(string ext) { return Key + ext; }
        /// <summary>
        /// Per-user install folder, LocalApplicationData\Programs\Key, kept apart from DataDir so
        /// deleting DataDir subfolders never touches the program files.
        /// </summary>
        public static string InstallDir
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.LocalApplicationData), "Programs", Key);
            }
        }
        public static string DataDir
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.LocalApplicationData), Key);
            }
        }
        /// <summary>
        /// Returns a new Font on every call, so the caller owns it and must dispose it.
        /// </summary>
        public static Font UiFont(float size) { return new Font("Malgun Gothic", size); }
    }
}
