/*
 * Runs the updater end to end against a file-URI manifest and a zip built in a per-test temporary
 * folder. WMC_UPDATE_URL points the updater at the manifest, and Run feeds console input and
 * captures console output. Updater.CheckInteractively and Updater.SelfTest then replace files
 * under Program.BaseDir, keeping .old backups. The constructor sets the baseline of upd_test_a.txt
 * holding "old", and Dispose restores the environment variable and removes everything the tests
 * created.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;

namespace War3MapCheck.Tests
{
    // 替换只动 BaseDir 里以 upd_test_ 开头、测试自己建的文件
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        readonly string _tmp = Path.Combine(Path.GetTempPath(), "wmc_upd_" + Guid.NewGuid().ToString("N"));
        readonly string _a = Path.Combine(Program.BaseDir, "upd_test_a.txt");
        /// <summary>
        /// The subdirectory does not exist before an update, so its file shows up as an added file
        /// rather than a replaced one.
        /// </summary>
        readonly string _b = Path.Combine(Program.BaseDir, "upd_test_sub", "upd_test_b.txt");
        /// <summary>
        /// Captured at construction so Dispose can restore whatever the process had before.
        /// </summary>
        readonly string _oldEnv = Environment.GetEnvironmentVariable("WMC_UPDATE_URL");

        public UpdaterTests()
        {
            Directory.CreateDirectory(_tmp);
            File.WriteAllText(_a, "old");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMC_UPDATE_URL", _oldEnv);
            foreach (string f in new[] { _a, _a + ".old" }) File.Delete(f);
            // Deleting the whole subdirectory also takes any backup written next to
            // upd_test_b.txt.
            string sub = Path.GetDirectoryName(_b); if (Directory.Exists(sub)) Directory.Delete(sub, true);
            Directory.Delete(_tmp, true);
        }

        // 包：upd_test_a.txt 换成 "new"，子目录里新增 upd_test_b.txt；返回 zip 路径
        string Zip()
        {
            string z = Path.Combine(_tmp, "pkg.zip");
            using (ZipArchive za = ZipFile.Open(z, ZipArchiveMode.Create))
            {
                // An explicit directory entry is written before the files so the package also
                // contains a bare folder entry.
                za.CreateEntry("upd_test_sub/");
                using (StreamWriter w = new StreamWriter(za.CreateEntry("upd_test_a.txt").Open())) w.Write("new");
                using (StreamWriter w = new StreamWriter(za.CreateEntry("upd_test_sub/upd_test_b.txt").Open())) w.Write("b");
            }
            return z;
        }

        static string Hex(string file)
        {
            // BitConverter gives uppercase pairs joined by dashes, e.g. "AB-CD", which becomes
            // "ABCD".
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }

        void Manifest(string version, string url, string alt, string sha)
        {
            string m = Path.Combine(_tmp, "manifest.json");
            // Url and UrlAlt go in as file URIs, and a null path becomes an empty string.
            File.WriteAllText(m, "{\"VersionText\":\"" + version + "\",\"Url\":\"" + Uri(url) + "\",\"UrlAlt\":\"" + Uri(alt) +
                "\",\"Sha256\":\"" + sha + "\",\"Notes\":\"修了几个问题\",\"Date\":\"2024-06-01\"}");
            Environment.SetEnvironmentVariable("WMC_UPDATE_URL", new Uri(m).AbsoluteUri);
        }
        static string Uri(string p) { return p == null ? "" : new Uri(p).AbsoluteUri; }

        static int Run(Func<int> f, string input, out string output)
        {
            StringWriter o = new StringWriter(); TextWriter oldOut = Console.Out; TextReader oldIn = Console.In;
            Console.SetOut(o); Console.SetIn(new StringReader(input));
            // Console is restored and output is captured in finally, so a throwing call does not
            // leave the test runner's console redirected.
            try { return f(); } finally { Console.SetOut(oldOut); Console.SetIn(oldIn); output = o.ToString(); }
        }

        /// <summary>
        /// Nothing replaced, no backup made, and the new file not added.
        /// </summary>
        void AssertUntouched()
        {
            Assert.Equal("old", File.ReadAllText(_a));
            Assert.False(File.Exists(_a + ".old"));
            Assert.False(File.Exists(_b));
        }

        [Fact]
        public void NewerAnsweredYesFallsBackToAltUrlReplacesKeepsOldThenCleanupRemovesOld()
        {
            string z = Zip();
            // Url 不存在 ⇒ 走 UrlAlt；哈希用大写也认
            Manifest("1.0.1", Path.Combine(_tmp, "missing.zip"), z, Hex(z).ToUpperInvariant());
            string o;
            // "y\n" answers the prompt; 0 means the update was applied.
            Assert.Equal(0, Run(() => Updater.CheckInteractively(null), "y\n", out o));
            Assert.Contains("1.0.0", o); Assert.Contains("1.0.1", o); Assert.Contains("修了几个问题", o); Assert.Contains("2024-06-01", o);
            Assert.Equal("new", File.ReadAllText(_a));
            // The replaced file's previous content survives as a .old copy beside it.
            Assert.Equal("old", File.ReadAllText(_a + ".old"));
            Assert.Equal("b", File.ReadAllText(_b));
            // An added file had no predecessor, so no backup is made for it.
            Assert.False(File.Exists(_b + ".old"));

            // Cleanup removes backups but leaves the new content in place.
            Updater.CleanupOldFiles();
            Assert.False(File.Exists(_a + ".old"));
            Assert.Equal("new", File.ReadAllText(_a));
        }

        [Theory]
        [InlineData("y\n", "00", 2, "SHA-256 不符")]   // 哈希不对 ⇒ 拒绝
        [InlineData("", null, 1, "没有更新")]           // 没有输入 ⇒ 不更新
        public void NewerButRefusedOrDeclinedChangesNothing(string input, string sha, int code, string text)
        {
            string z = Zip();
            // A null sha means the real hash is used, so only the declined case is tested by the
            // empty input.
            Manifest("1.0.1", z, null, sha ?? Hex(z));
            string o;
            Assert.Equal(code, Run(() => Updater.CheckInteractively(null), input, out o));
            Assert.Contains(text, o);
            AssertUntouched();
        }

        [Theory]
        [InlineData("1.0.0.0", true, 0, "已是最新")]   // 与程序集版本相同
        [InlineData("1.0.1", false, 2, "没有更新源")]   // 没设 WMC_UPDATE_URL
        [InlineData("一点零", true, 2, "版本号")]
        public void NothingToDoOrNoSource(string version, bool source, int code, string text)
        {
            // The hash is left empty because none of these cases gets as far as downloading.
            Manifest(version, Zip(), null, "");
            // Manifest always sets the variable, so the no-source case clears it afterwards.
            if (!source) Environment.SetEnvironmentVariable("WMC_UPDATE_URL", null);
            string o;
            Assert.Equal(code, Run(() => Updater.CheckInteractively(null), "y\n", out o));
            Assert.Contains(text, o);
            AssertUntouched();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]   // 包是解开的目录
        public void SelfTestListsWithoutApplyAndReplacesWithApply(bool folder)
        {
            string z = Zip(), o;
            // The same package is unpacked to a folder, and SelfTest then gets the folder path
            // instead of the zip.
            if (folder) { ZipFile.ExtractToDirectory(z, Path.Combine(_tmp, "dir")); z = Path.Combine(_tmp, "dir"); }
            Assert.Equal(0, Run(() => Updater.SelfTest(z, false), "", out o));
            // 3 bytes is the length of "new"; upd_test_a.txt already exists, so it is listed as
            // replaced, while upd_test_b.txt does not, so it is listed as added.
            Assert.Contains("upd_test_a.txt  3 字节  替换", o);
            Assert.Contains("upd_test_b.txt  1 字节  新增", o);
            // A hash is expected only for a zip, printed in lowercase.
            if (!folder) Assert.Contains(Hex(z).ToLowerInvariant(), o);
            AssertUntouched();

            // The same call with apply set to true performs the replacement that the listing only
            // described.
            Assert.Equal(0, Run(() => Updater.SelfTest(z, true), "", out o));
            Assert.Equal("new", File.ReadAllText(_a));
            Assert.Equal("old", File.ReadAllText(_a + ".old"));
            Assert.Equal("b", File.ReadAllText(_b));
        }

        [Fact]
        public void SelfTestFailsOnMissingPackageBadZipOrHashMismatch()
        {
            string bad = Path.Combine(_tmp, "bad.zip"); File.WriteAllText(bad, "not a zip");
            string z = Zip(), o;
            Assert.NotEqual(0, Run(() => Updater.SelfTest(Path.Combine(_tmp, "nope.zip"), true), "", out o));
            Assert.Contains("找不到", o);
            Assert.NotEqual(0, Run(() => Updater.SelfTest(bad, true), "", out o));
            Assert.Contains("zip", o);
            Manifest("1.0.1", z, null, "00");                      // null ⇒ 下载清单里的包
            // With a null path, SelfTest takes the package named in the manifest and rejects it
            // for the wrong hash.
            Assert.NotEqual(0, Run(() => Updater.SelfTest(null, true), "", out o));
            Assert.Contains("SHA-256 不符", o);
            AssertUntouched();
        }
    }
}
