/*
 * Checks a JSON manifest named by the WMC_UPDATE_URL environment variable for a newer version and,
 * once the user agrees, unpacks the zip package over the program directory. Install runs Download,
 * Verify, ReadZip and Apply in that order, so files change only after the download, hash check and
 * unzip have all succeeded. StartBackgroundCheck fetches on a worker thread and stores a newer
 * manifest in _found. AttachToForm waits for that thread once the form is shown, then asks on the
 * UI thread. CheckInteractively and SelfTest drive the same steps from the console or a dialog and
 * return 0, 1 or 2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace War3MapCheck
{
    /// <summary>
    /// Manifest fields filled from JSON keys of the same names by JavaScriptSerializer; Fetch turns
    /// any null into an empty string and trims the version and both URLs.
    /// </summary>
    internal sealed class UpdateInfo
    {
        public string VersionText = "";
        public string Url = "";
        public string UrlAlt = "";
        /// <summary>
        /// Hex SHA-256 of the zip; when it is empty Verify skips the check, otherwise the
        /// comparison ignores case and surrounding spaces.
        /// </summary>
        public string Sha256 = "";
        public string Notes = "";
        public string Date = "";
    }

    /// <summary>
    /// 在线更新。清单地址取环境变量 WMC_UPDATE_URL（JSON，字段同 UpdateInfo），更新包是程序文件的 zip。
    /// 被替换的文件先改名成 &lt;名字&gt;.old（运行中的 exe 只能改名、不能覆盖），下次启动时删掉。
    /// </summary>
    internal static class Updater
    {
        /// <summary>
        /// The worker thread writes this and the thread started from AttachToForm reads it after
        /// Join.
        /// </summary>
        static volatile UpdateInfo _found;                                   // 后台查到的新版本
        static Thread _bg;
        static string[] _args = new string[0];                               // 重启时原样带上

        static Version Current { get { return typeof(Updater).Assembly.GetName().Version; } }

        /// <summary>删掉上次更新留下的 *.old</summary>
        public static void CleanupOldFiles()
        {
            // Subfolders are searched because Apply also renames files in nested paths; a file
            // that cannot be deleted is left for a later start.
            foreach (string f in Directory.GetFiles(Program.BaseDir, "*.old", SearchOption.AllDirectories))
                try { File.Delete(f); } catch { }
        }

        /// <summary>0 = 已是最新或已更新；1 = 有新版但没更新；2 = 失败（原因已打印）</summary>
        public static int CheckInteractively(IWin32Window owner)
        {
            // A null owner means console mode: the answer is read from stdin and messages go only
            // to the console.
            try
            {
                UpdateInfo u = Fetch();
                if (u == null) { Tell(owner, "没有更新源：未设置环境变量 WMC_UPDATE_URL"); return 2; }
                Console.WriteLine("当前版本：" + Current + "，最新版本：" + u.VersionText);
                if (!IsNewer(u)) { Tell(owner, "已是最新（" + Current + "）"); return 0; }
                Console.WriteLine(Describe(u));
                if (!(owner == null ? ReadYes() : AskYes(owner, Describe(u) + "\n\n现在更新？"))) { Console.WriteLine("没有更新"); return 1; }
                Install(u);
                Tell(owner, "已更新到 " + u.VersionText + "，重新启动程序后生效");
                return 0;
            }
            catch (Exception e) { Tell(owner, "更新失败：" + e.Message); return 2; }
        }

        /// <summary>走一遍更新流程并打印每一步；pkg = zip 或目录，null = 清单里的包（下载）。只有 apply 才真的替换</summary>
        public static int SelfTest(string pkg, bool apply)
        {
            try
            {
                // zip is set for a downloaded or local zip package, files for a directory; the zip
                // is unpacked only when files is still null.
                byte[] zip = null; List<KeyValuePair<string, byte[]>> files = null;
                if (pkg == null)
                {
                    UpdateInfo u = Fetch();
                    if (u == null) { Console.WriteLine("自测失败：没有更新源（未设置 WMC_UPDATE_URL），也没给更新包"); return 2; }
                    Console.WriteLine("[清单] 当前版本 " + Current + "，清单版本 " + u.VersionText + (IsNewer(u) ? "（较新）" : "（不比当前新）"));
                    zip = Download(u);
                    // Both hashes are printed before Verify, so a mismatch shows in the output
                    // before Verify throws.
                    Console.WriteLine("[校验] SHA-256 " + Sha(zip) + (u.Sha256.Trim().Length > 0 ? "，清单要求 " + u.Sha256.Trim() : "，清单没给哈希"));
                    Verify(u, zip);
                }
                else if (Directory.Exists(pkg))
                {
                    Console.WriteLine("[包] 目录 " + Path.GetFullPath(pkg));
                    // Ending root with a separator makes Substring give a relative path, e.g. root
                    // C:\pkg\ and file C:\pkg\bin\a.dll give bin\a.dll.
                    string root = Path.GetFullPath(pkg).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    files = new List<KeyValuePair<string, byte[]>>();
                    foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                        files.Add(Entry(f.Substring(root.Length), File.ReadAllBytes(f)));
                }
                else if (File.Exists(pkg))
                {
                    zip = File.ReadAllBytes(pkg);
                    Console.WriteLine("[包] " + Path.GetFullPath(pkg) + "，" + zip.Length + " 字节");
                    Console.WriteLine("[校验] SHA-256 " + Sha(zip));
                }
                else { Console.WriteLine("自测失败：找不到更新包 " + pkg); return 2; }
                return Report(files ?? ReadZip(zip), apply);
            }
            catch (Exception e) { Console.WriteLine("自测失败：" + e.Message); return 2; }
        }

        static int Report(List<KeyValuePair<string, byte[]>> files, bool apply)
        {
            if (files.Count == 0) { Console.WriteLine("自测失败：包里没有文件"); return 2; }
            int rep = 0;
            Console.WriteLine("[文件] 共 " + files.Count + " 个：");
            foreach (KeyValuePair<string, byte[]> f in files)
            {
                // A target that already exists counts as a replacement, the rest as additions; 5
                // files of which 2 exist report 2 replaced and 3 new.
                bool old = File.Exists(Target(f.Key)); if (old) rep++;
                Console.WriteLine("  " + f.Key + "  " + f.Value.Length + " 字节  " + (old ? "替换" : "新增"));
            }
            Console.WriteLine("[目标] " + Program.BaseDir + "：会替换 " + rep + " 个、新增 " + (files.Count - rep) + " 个");
            if (!apply) { Console.WriteLine("[结果] 没加 --apply，什么都没改"); return 0; }
            Apply(files);
            Console.WriteLine("[结果] 已应用：替换 " + rep + " 个（旧文件改名为 .old，下次启动删掉）、新增 " + (files.Count - rep) + " 个");
            return 0;
        }

        /// <summary>后台取清单，有新版就记下；失败不吭声</summary>
        public static void StartBackgroundCheck(string[] args)
        {
            _args = args ?? new string[0];
            // Any error, including a malformed manifest, is swallowed and leaves _found null.
            _bg = new Thread(() => { try { UpdateInfo u = Fetch(); if (u != null && IsNewer(u)) _found = u; } catch { } }) { IsBackground = true };
            _bg.Start();
        }

        /// <summary>窗口显示后（后台检查结束时）若有新版，在窗口上问一次；同意 ⇒ 更新、带原参数重启、关窗口</summary>
        public static void AttachToForm(Form f)
        {
            // Does nothing unless StartBackgroundCheck ran first. Join runs on a separate thread
            // so the UI is not blocked, BeginInvoke moves Ask back onto the UI thread, and the
            // catch covers a form whose handle is gone.
            f.Shown += delegate
            {
                Thread bg = _bg; if (bg == null) return;
                new Thread(() =>
                {
                    bg.Join(); UpdateInfo u = _found;
                    if (u != null) try { f.BeginInvoke((MethodInvoker)delegate { Ask(f, u); }); } catch { }
                }) { IsBackground = true }.Start();
            };
        }

        static void Ask(Form f, UpdateInfo u)
        {
            if (f.IsDisposed) return;
            if (!AskYes(f, "当前版本 " + Current + "\n" + Describe(u) + "\n\n现在更新？更新后程序会重新启动。")) return;
            try { f.Cursor = Cursors.WaitCursor; Install(u); }
            catch (Exception e) { MessageBox.Show(f, "更新失败：" + e.Message, "地图J翻译器", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            finally { f.Cursor = Cursors.Default; }
            // Restart is attempted only after Install succeeded, and the form closes even when the
            // restart fails.
            try { Restart(); } catch (Exception e) { MessageBox.Show(f, "已更新，但没能自动重启：" + e.Message + "\n请手动重新打开程序。", "地图J翻译器"); }
            f.Close();
        }

        // ==================== 各步 ====================

        // 没设更新源 ⇒ null；取不到或读坏了 ⇒ 抛异常
        static UpdateInfo Fetch()
        {
            string url = Environment.GetEnvironmentVariable("WMC_UPDATE_URL");
            if (string.IsNullOrWhiteSpace(url)) return null;
            byte[] b; using (WebClient wc = new WebClient()) b = wc.DownloadData(url.Trim());
            // The bytes are decoded as UTF-8 and a leading byte-order mark is removed before
            // parsing.
            UpdateInfo u = new JavaScriptSerializer().Deserialize<UpdateInfo>(Encoding.UTF8.GetString(b).TrimStart('\uFEFF'));
            if (u == null) throw new InvalidDataException("清单是空的：" + url);
            // JSON 里写了 null 的字段也当空串
            u.VersionText = (u.VersionText ?? "").Trim(); u.Url = (u.Url ?? "").Trim(); u.UrlAlt = (u.UrlAlt ?? "").Trim();
            u.Sha256 = u.Sha256 ?? ""; u.Notes = u.Notes ?? ""; u.Date = u.Date ?? "";
            return u;
        }

        static bool IsNewer(UpdateInfo u)
        {
            Version v;
            if (!Version.TryParse(u.VersionText, out v)) throw new InvalidDataException("清单里的版本号读不懂：「" + u.VersionText + "」");
            return v > Current;
        }

        static string Describe(UpdateInfo u)
        {
            return "新版本 " + u.VersionText + (u.Date.Length > 0 ? "（" + u.Date + "）" : "") + (u.Notes.Length > 0 ? "\n" + u.Notes : "");
        }

        // 控制台：一行 y 算同意，没有输入算不同意
        static bool ReadYes()
        {
            Console.Write("现在更新？(y/N) ");
            string a = Console.In.ReadLine();
            Console.WriteLine();
            // End of input gives null, read as no; only y or Y, after trimming, counts as yes.
            return a != null && a.Trim().Equals("y", StringComparison.OrdinalIgnoreCase);
        }

        static bool AskYes(IWin32Window owner, string q)
        {
            return MessageBox.Show(owner, q, "地图J翻译器 · 发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        static void Tell(IWin32Window owner, string msg) { Console.WriteLine(msg); if (owner != null) MessageBox.Show(owner, msg, "地图J翻译器 · 更新"); }

        // 下载 ⇒ 校验 ⇒ 解包 ⇒ 替换；前三步任何一步失败都不动文件
        static void Install(UpdateInfo u)
        {
            byte[] zip = Download(u); Verify(u, zip);
            List<KeyValuePair<string, byte[]>> files = ReadZip(zip);
            if (files.Count == 0) throw new InvalidDataException("更新包里没有文件");
            Apply(files);
        }

        // 先 Url，失败再 UrlAlt
        static byte[] Download(UpdateInfo u)
        {
            string err = "清单里没有下载地址";
            // Empty addresses are skipped; err keeps the last failure, or the no-address text when
            // both are empty.
            foreach (string url in new[] { u.Url, u.UrlAlt })
            {
                if (url.Length == 0) continue;
                Console.WriteLine("下载 " + url);
                try { using (WebClient wc = new WebClient()) return wc.DownloadData(url); }
                catch (Exception e) { err = "下载失败：" + e.Message; Console.WriteLine(err); }
            }
            throw new WebException(err);
        }

        static void Verify(UpdateInfo u, byte[] zip)
        {
            string want = u.Sha256.Trim(), got = Sha(zip);
            if (want.Length > 0 && !want.Equals(got, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 不符，没有应用（清单 " + want + "，实际 " + got + "）");
        }

        /// <summary>
        /// BitConverter dashes are removed and the result lowercased, giving 64 hex characters.
        /// </summary>
        static string Sha(byte[] b) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

        // 全部读进内存再动手，坏包在替换前就报错；目录条目跳过
        static List<KeyValuePair<string, byte[]>> ReadZip(byte[] zip)
        {
            List<KeyValuePair<string, byte[]>> r = new List<KeyValuePair<string, byte[]>>();
            try
            {
                using (ZipArchive za = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry e in za.Entries)
                    {
                        // An entry with an empty Name is a folder whose FullName ends in a slash.
                        if (e.Name.Length == 0) continue;
                        using (Stream s = e.Open()) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); r.Add(Entry(e.FullName, m.ToArray())); }
                    }
            }
            catch (InvalidDataException e) { throw new InvalidDataException("不是有效的 zip 包：" + e.Message); }
            return r;
        }

        static KeyValuePair<string, byte[]> Entry(string rel, byte[] data)
        {
            // Backslashes become slashes, leading slashes are dropped and the platform separator
            // restored, so \bin\a.dll becomes bin\a.dll on Windows; without the trim, Path.Combine
            // in Target would treat the name as rooted and drop the program directory.
            return new KeyValuePair<string, byte[]>(rel.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar), data);
        }

        // 包内相对路径 ⇒ 程序目录下的完整路径
        static string Target(string rel) { return Path.Combine(Program.BaseDir, rel); }

        // 旧文件改名为 .old 再写新的
        static void Apply(List<KeyValuePair<string, byte[]>> files)
        {
            foreach (KeyValuePair<string, byte[]> f in files)
            {
                string dst = Target(f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // A leftover .old is deleted first because File.Move fails when the destination
                // exists; renaming instead of overwriting also works for the running exe.
                if (File.Exists(dst)) { if (File.Exists(dst + ".old")) File.Delete(dst + ".old"); File.Move(dst, dst + ".old"); }
                File.WriteAllBytes(dst, f.Value);
            }
        }

        // 带原参数重新启动；Mono 下用 mono 启动 exe
        static void Restart()
        {
            string exe = typeof(Updater).Assembly.Location, a = string.Join(" ", Array.ConvertAll(_args, Quote));
            // Under Mono the mono command is started with the quoted exe path as its first
            // argument; Trim drops the trailing space when there are no arguments.
            bool mono = Type.GetType("Mono.Runtime") != null;
            Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? (Quote(exe) + " " + a).Trim() : a) { UseShellExecute = false });
        }

        static string Quote(string s) { return "\"" + s + "\""; }
    }
}
