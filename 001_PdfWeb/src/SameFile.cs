/*
 * Derives a session-local event name from the hashed, case-folded full path, and signals that
 * event so the window holding the file comes forward; Raise succeeds only after some process has
 * created the event.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PdfWeb
{
    // SameFile — 같은 PDF 는 새 창을 만들지 않고 기존 창을 앞으로. 이름 있는 Event 로 신호를 보낸다.
    internal static class SameFile
    {
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int pid);

        // 세션 내 이벤트 이름 — 경로(대소문자 무시) → "Local\\GabyeounPDF-file-<SHA1>"
        public static string Name(string path)
        {
            string full;
            // A path that cannot be resolved is hashed as given.
            try { full = Path.GetFullPath(path); } catch { full = path; }
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(full.ToLowerInvariant()));
                // The 20 hash bytes become 40 hex digits once the dashes are removed.
                return "Local\\" + Info.Key + "-file-" + BitConverter.ToString(h).Replace("-", "");
            }
        }

        // 같은 파일이 이미 열려 있으면 그 창을 앞으로 하고 true.
        public static bool Raise(string path)
        {
            try
            {
                // This throws when no such event exists, and the catch then reports false.
                using (EventWaitHandle h = EventWaitHandle.OpenExisting(Name(path)))
                {
                    AllowSetForegroundWindow(-1);  // ANY_PROCESS — 전경 전환 권한을 내어 준다.
                    h.Set();
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
