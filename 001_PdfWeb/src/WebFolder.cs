/*
 * Decides once per process which web interface folder to load, and which version and date it
 * reports. Pick starts from the folder beside the executable. It then scans the per-user web root
 * for fully unpacked bundles that the running executable may use, takes the highest one newer than
 * the current version, and deletes the folders that lost. Dir, Version and Date all call Pick, and
 * the result stays cached, so a folder unpacked later is only used after the next start.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PdfWeb
{
    /// <summary>
    /// 화면 묶음 폴더를 어디서 읽을지 한 곳에서 정한다.
    /// <para>
    /// 처음은 exe 옆의 web\ 이다. 새 화면 묶음은 사용자 폴더 밑의 web\ 에 버전별로 풀린다.
    /// </para>
    /// <para>
    /// 폴더에 version.txt 가 없으면(묶음이 깨진 폴더) 그 폴더는 쓰지 않고 exe 에 담긴 화면으로 돌아간다.
    /// </para>
    /// <para>화면 묶음 폴더를 어디서 찾는지와 버전 파일을 어떻게 읽는지를 모은 곳이다.</para>
    /// </summary>
    internal static class WebFolder
    {
        /// <summary>
        /// Pick fills these on first access, and a non-null dir marks the cache as filled.
        /// </summary>
        private static string dir;       // 쓸 폴더 (어느 폴더 밑이든)
        private static string ver;
        private static string date;

        public static string Root
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("GABYEOUN_UPDATE_TESTDIR") ?? Info.DataDir, "web"); }
        }

        public static string Dir { get { Pick(); return dir; } }
        public static string Version { get { Pick(); return ver; } }
        public static string Date { get { Pick(); return date; } }

        /// <summary>
        /// Returns the first three trimmed lines of version.txt as version, date and minimum
        /// executable version, with missing lines left empty: a one-line file "1.2" gives {"1.2",
        /// "", ""}. An absent or unreadable file gives null.
        /// </summary>
        public static string[] Read(string d)
        {
            try
            {
                string[] lines = File.ReadAllLines(Path.Combine(d, "version.txt"));
                return new string[] { lines.Length > 0 ? lines[0].Trim() : "", lines.Length > 1 ? lines[1].Trim() : "", lines.Length > 2 ? lines[2].Trim() : "" };
            }
            catch { return null; }
        }

        /// <summary>
        /// Compares as System.Version, so "1.10" is newer than "1.9". Null or unparsable input
        /// returns false instead of throwing.
        /// </summary>
        public static bool Newer(string a, string b)
        {
            try
            {
                return new Version(a) > new Version(b);
            }
            catch { return false; }
        }

        // 사용자 폴더(원격 갱신)에 새 화면이 있으면 그쪽을, 아니면 exe 옆(처음 묶음)을 쓴다.
        private static void Pick()
        {
            if (dir != null) return;
            dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "web"); // exe 옆(처음 묶음)
            ver = Info.Version; date = Info.Date;
            string[] b = Read(dir);
            if (b != null && b[0].Length > 0) { ver = b[0]; if (b[1].Length > 0) date = b[1]; }
            if (Bridge.TestMode && Environment.GetEnvironmentVariable("GABYEOUN_UPDATE_TESTDIR") == null) return; // 화면 되돌림 확인은 처음 묶음만

            try
            {
                if (!Directory.Exists(Root)) return;
                var dirs = Directory.GetDirectories(Root);
                foreach (var d in dirs)
                {
                    var r = Read(d);
                    // A candidate needs a name without .part, a non-empty version line and the
                    // ok.txt marker that Unpack writes last. Its required executable version must
                    // not be above the built-in one.
                    if (d.EndsWith(".part") || r == null || r[0].Length == 0) continue;
                    if (!File.Exists(Path.Combine(d, "ok.txt"))) continue;   // 다 풀리지 않았으면 쓰지 않는다
                    // 요구하는 exe 버전이 지금 exe 보다 높으면 쓰지 않는다.
                    if (!Newer(r[2].Length > 0 ? r[2] : "0.0", Info.Version) && Newer(r[0], ver)) { dir = d; ver = r[0]; if (r[1].Length > 0) date = r[1]; }
                }

                // 지는 폴더는 지운다.
                foreach (var d in dirs)
                {
                    if (string.Equals(d, dir, StringComparison.OrdinalIgnoreCase)) continue;
                    var r = Read(d);
                    // Complete folders newer than the winner are kept, because they were passed
                    // over only for needing a newer executable. Partial, broken and older folders
                    // are removed.
                    bool keep = !d.EndsWith(".part") && r != null && File.Exists(Path.Combine(d, "ok.txt")) && Newer(r[0], ver);
                    if (!keep) { try { Directory.Delete(d, true); } catch { } }
                }
            }
            catch { }
        }
    }
}
