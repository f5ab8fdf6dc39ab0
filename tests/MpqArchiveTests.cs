/*
 * Checks reading of Warcraft III map archives, first through JSource.Load on whole maps and then
 * through MpqArchive on damaged copies. Each case writes its bytes to a fresh temporary .w3x,
 * opens it, checks the lines, notes or errors that come back, and deletes the file. The last case
 * swaps the static MpqArchive.StormFallback hook and restores it afterwards, so no other test sees
 * the replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace War3MapCheck.Tests
{
    // 测试图由 tests/data/make_map.py 生成
    public class MpqArchiveTests
    {
        static string Data(string f) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", f); }

        static string Temp(byte[] b)
        {
            string p = Path.Combine(Path.GetTempPath(), "mpqtest_" + Guid.NewGuid().ToString("N") + ".w3x");
            File.WriteAllBytes(p, b);
            return p;
        }

        // 每次换新路径、用完删掉解包目录
        static JSource Load(byte[] b)
        {
            // Load also unpacks into s.WorkDir, so that directory is deleted recursively before
            // the source is returned; the temporary map is removed in finally even if loading
            // throws.
            string p = Temp(b);
            try { JSource s = JSource.Load(p); Directory.Delete(s.WorkDir, true); return s; }
            finally { File.Delete(p); }
        }

        // 程序自己的路子：脚本分扇区 zlib；技能名要经单块 zlib 的 w3a 和加密（FIX_KEY）的 wts 才拿得到
        [Fact]
        public void MapGivesTriggersWithAbilityNameFromWts()
        {
            JSource src = Load(File.ReadAllBytes(Data("test.w3x")));
            // Compares against the kind a fresh MapPackResult carries, so the literal value is not
            // repeated here.
            Assert.Equal(new MapPackResult().SrcKind, src.SourceKind);
            Assert.NotEmpty(src.Lines);
            Assert.NotNull(src.Obj);
            Assert.True(src.Obj.Ability.Count >= 1);
            List<JTrigger> ts = JFromCreate.Extract(src.Lines);
            // Expected order is the order Extract yields, and ts[0] below relies on it being the
            // FireStrike trigger.
            Assert.Equal(new[] { "gg_trg_FireStrike", "gg_trg_HolyHeal", "gg_trg_Summon", "gg_trg_Welcome" }, ts.Select(t => t.Var));
            Assert.Contains("[A000·火焰冲击]", Render.Title(ts[0], JFromCreate.FuncIndex(src.Lines), src));
        }

        // 没有 war3map.j / war3map.wtg：按块号读出改了名的脚本和触发器文件（开头是 WTG!）
        [Fact]
        public void RenamedScriptIsFoundByContent()
        {
            JSource src = Load(File.ReadAllBytes(Data("renamed.w3x")));
            Assert.Contains("脚本被改名", src.Note);
            Assert.Contains("war3map.wtg 被改名", src.Note);
            Assert.Equal(4, JFromCreate.Extract(src.Lines).Count);
        }

        [Fact]
        public void NonMpqFileCannotBeOpened()
        {
            // Plain script text with no archive header, so loading fails and only the note
            // explains why.
            JSource src = Load(System.Text.Encoding.ASCII.GetBytes("globals\r\nendglobals\r\n"));
            Assert.Empty(src.Lines);
            Assert.Contains("打不开地图包", src.Note);
        }

        // 表在包尾：截掉尾巴，表就越界
        [Fact]
        public void TruncatedMapGivesLastError()
        {
            byte[] b = File.ReadAllBytes(Data("test.w3x"));
            // Dropping the last 100 bytes is enough to push the table past the end of the file.
            string p = Temp(b.Take(b.Length - 100).ToArray());
            try
            {
                Assert.Null(MpqArchive.Open(p));
                Assert.Contains("越界", MpqArchive.LastError);
            }
            finally { File.Delete(p); }
        }

        // 改坏 war3map.j 第一扇区的压缩掩码：报原因，并交给 StormFallback 再试
        [Fact]
        public void UnreadableFileGoesToStormFallback()
        {
            byte[] b = File.ReadAllBytes(Data("test.w3x"));
            // The first sector-offset entry is measured from the start of the file, so 544 plus
            // that value lands on the first sector's leading mask byte.
            b[544 + BitConverter.ToInt32(b, 544)] = 0x08;   // war3map.j 紧跟 MPQ 头（512+32），开头是扇区偏移表
            string p = Temp(b), asked = null, bad;
            // StormFallback is static, so the original is kept and put back in finally.
            Func<string, string, byte[]> old = MpqArchive.StormFallback;
            try
            {
                using (MpqArchive m = MpqArchive.Open(p))
                {
                    // This fallback records which file was asked for but still returns null, so
                    // Read fails and reports its own reason in bad.
                    MpqArchive.StormFallback = (mp, n) => { if (mp == p) asked = n; return null; };
                    Assert.Null(m.Read("war3map.j", out bad));
                    Assert.Contains("不支持的压缩方式 0x08", bad);
                    Assert.Equal("war3map.j", asked);
                    // When the fallback returns bytes, Read hands them back unchanged in place of
                    // the unreadable data.
                    MpqArchive.StormFallback = (mp, n) => mp == p ? new byte[] { 1 } : null;
                    Assert.Equal(new byte[] { 1 }, m.Read("war3map.j", out bad));
                }
            }
            finally { MpqArchive.StormFallback = old; File.Delete(p); }
        }
    }
}
