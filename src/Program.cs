/*
 * Entry point that picks a command-line mode or the windowed app from the arguments, and holds
 * shared helpers for flags, text decoding and labels. Startup installs error dialogs for unhandled
 * exceptions and runs two best-effort calls whose failures are ignored. An update check, update
 * self-test or --cli run then attaches to the parent console and ends with its exit code;
 * otherwise the main form is shown, with a background update check unless --no-update is given.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace War3MapCheck
{
    internal static class Program
    {
        /// <summary>
        /// Windows console APIs: attach to the parent process console and read its output code
        /// page.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern uint GetConsoleOutputCP();

        [STAThread]
        static void Main(string[] args)
        {
            UiScale.Init();
            Application.ThreadException += (s, e) => ShowError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ShowError(e.ExceptionObject as Exception);
            // Best-effort: an exception from either call is discarded and startup continues.
            try { StormBridge.Install(); } catch { }
            try { Updater.CleanupOldFiles(); } catch { }

            // --check-update   检查更新
            if (Flag(args, "--check-update") || Flag(args, "--检查更新"))
            {
                // Attached before any output so the update check's text reaches the parent
                // console.
                AttachConsoleForCli();
                Environment.ExitCode = Updater.CheckInteractively(null);
                return;
            }
            // --更新自测 [zip或目录] [--apply]   走一遍更新流程（不给值 ⇒ 传 null）
            string upd = UpdArg(args, "--更新自测");
            if (upd != null)
            {
                AttachConsoleForCli();
                // An empty value from UpdArg means the flag was given without a path, passed on as
                // null.
                Environment.ExitCode = Updater.SelfTest(upd.Length == 0 ? null : upd, Flag(args, "--apply"));
                return;
            }
            // --cli must be the first argument; Environment.Exit ends the process with Cli.Run's
            // result, so the return after it is not reached.
            if (args.Length > 0 && args[0] == "--cli") { AttachConsoleForCli(); Environment.Exit(Cli.Run(args)); return; }
            // Visual styles are set only on the GUI path: under Mono they need an X display, which
            // the command-line modes above don't.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm mf = new MainForm(args);
            if (!Flag(args, "--no-update"))
                try { Updater.StartBackgroundCheck(args); Updater.AttachToForm(mf); } catch { }
            Application.Run(mf);
        }

        static void AttachConsoleForCli()
        {
            // Redirection is read before AttachConsole(-1), which targets the parent process
            // console.
            bool redirected = false; try { redirected = Console.IsOutputRedirected; } catch { }
            try { AttachConsole(-1); } catch { }
            try
            {
                // 输出被重定向时用 UTF-8；真正的控制台跟随「chcp」的代码页
                Encoding enc = redirected ? new UTF8Encoding(false) : null;
                if (enc == null)
                {
                    try { uint cp = GetConsoleOutputCP(); if (cp > 0) enc = Encoding.GetEncoding((int)cp); } catch { }
                    if (enc == null) { try { enc = Console.OutputEncoding; } catch { enc = new UTF8Encoding(false); } }
                }
                // Standard output is rewrapped with AutoFlush so each write appears immediately.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), enc) { AutoFlush = true });
            }
            catch { }
        }

        static void ShowError(Exception e)
        {
            // Null arrives when the unhandled object is not an Exception; a failing message box is
            // swallowed so the handler cannot throw again.
            if (e == null) return;
            try { MessageBox.Show(e.ToString(), "地图J翻译器 · 出错了", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
        }

        // 命令行旗标（不分大小写）
        public static bool Flag(string[] a, string key)
        {
            if (a == null) return false;
            foreach (string x in a) if (string.Equals(x, key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // 没出现 ⇒ null；裸出现 ⇒ ""；带值 ⇒ 该值。key=值 这种写法也认
        static string UpdArg(string[] a, string key)
        {
            if (a == null) return null;
            for (int i = 0; i < a.Length; i++)
            {
                // Exact, case-sensitive match, unlike Flag; a following argument starting with -
                // counts as the next flag, so this flag followed by --apply yields an empty
                // string.
                if (a[i] == key) return (i + 1 < a.Length && !a[i + 1].StartsWith("-")) ? a[i + 1] : "";
                if (a[i].StartsWith(key + "=", StringComparison.Ordinal)) return a[i].Substring(key.Length + 1);
            }
            return null;
        }

        // 智能读文本：先按严格 UTF-8，再按宽松 UTF-8（乱码不超过 15%），然后 GBK(936)，最后 Windows-1252
        public static string ReadSmart(string path)
        {
            byte[] bs = File.ReadAllBytes(path);
            // The strict decoder throws on any invalid byte sequence, handing over to the lenient
            // pass.
            try { return new System.Text.UTF8Encoding(false, true).GetString(bs); } catch { }
            // Example: 1000 decoded characters with 150 replacement characters pass (150*100 <=
            // 1000*15); 151 fall through to the code pages.
            try { string utf8 = Encoding.UTF8.GetString(bs); int bad = 0; for (int i = 0; i < utf8.Length; i++) if (utf8[i] == '\uFFFD') bad++; if (utf8.Length > 0 && bad * 100 <= utf8.Length * 15) return utf8; } catch { }
            try { return Encoding.GetEncoding(936).GetString(bs); } catch { }
            // If neither code page can be used, an empty string is returned.
            try { return Encoding.GetEncoding(1252).GetString(bs); } catch { return ""; }
        }

        // 标签名：文件名太笼统时取上层目录名，再替换非法字符
        public static string LabelOf(string path) { return Label(path); }

        /// <summary>
        /// Case-insensitive match against names too common to identify a map; null and empty count
        /// as generic.
        /// </summary>
        static bool IsGenericDir(string n)
        {
            if (n == null) return true;
            string l = n.ToLowerInvariant();
            return l == "" || l == "map" || l == "maps" || l == "script" || l == "scripts"
                || l == "war3map" || l == "地图" || l == "src" || l == "triggers"
                || l == "output" || l == "bin" || l == "dist" || l == "temp" || l == "tmp";
        }

        static string Label(string path)
        {
            // Example: .../MyMap/map/war3map.j gives war3map, which is generic, then map, also
            // generic, then MyMap. Up to five ancestors are tried; if all are generic the file
            // name is kept.
            string n = Path.GetFileNameWithoutExtension(path);
            if (IsGenericDir(n))
            {
                string d = Path.GetDirectoryName(path);
                for (int k = 0; k < 5 && d != null; k++, d = Path.GetDirectoryName(d))
                {
                    string dn = Path.GetFileName(d);
                    if (!IsGenericDir(dn)) { n = dn; break; }
                }
            }
            return San(n);
        }

        /// <summary>
        /// Each invalid file-name character becomes an underscore; a null or blank result falls
        /// back to a default name.
        /// </summary>
        static string San(string s)
        {
            if (s == null) return "地图";
            char[] bad = Path.GetInvalidFileNameChars();
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length; i++) { bool ok = true; for (int k = 0; k < bad.Length; k++) if (s[i] == bad[k]) { ok = false; break; } b.Append(ok ? s[i] : '_'); }
            string o = b.ToString().Trim();
            return o.Length > 0 ? o : "地图";
        }

        // 程序自带目录；取不到时用当前目录
        public static string BaseDir { get { try { return AppDomain.CurrentDomain.BaseDirectory; } catch { return "."; } } }
    }
}
