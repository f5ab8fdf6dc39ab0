/*
 * Imports a map for checking and builds the data the checks run on. MapPack.Import opens the MPQ
 * archive and copies the script, trigger, string-table and object files into an unpack directory.
 * If the script or trigger file is missing under its usual name, it finds it by scanning block
 * contents. It then fills an ObjTable in a set order: object files through ObjBin with names
 * resolved by WtsTable, then string files, then SLK ability bases, then name inheritance from
 * parents. FindLniProject and FromLniProject instead accept a w3x2lni project directory as is.
 * UiScale sizes fonts, and the last three classes are plain records for results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace War3MapCheck
{
    /// <summary>
    /// Holds one process-wide font scale. Init must run before F, or Factor stays at 1 and fonts
    /// only get the small-size bump.
    /// </summary>
    internal static class UiScale
    {
        /// <summary>
        /// A return of 0 means success, and an awareness of 0 means the process is DPI-unaware, so
        /// the system already scales its windows.
        /// </summary>
        [DllImport("shcore.dll")] static extern int GetProcessDpiAwareness(IntPtr h, out int v);
        public static float Factor = 1f;
        /// <summary>
        /// Guard that makes Init compute the factor only once per process.
        /// </summary>
        static bool _done;
        public static void Init()
        {
            if (_done) return; _done = true;
            float f = 0f;
            try {
                // The override is parsed with invariant culture, so "1.5" reads the same on any
                // locale; a missing or unparseable value leaves f at 0.
                string e = Environment.GetEnvironmentVariable("WMC_UI_SCALE");
                if (!string.IsNullOrEmpty(e)) float.TryParse(e, System.Globalization.NumberStyles.Float,
                                                                System.Globalization.CultureInfo.InvariantCulture, out f);
            } catch { }
            // Only a positive override skips the screen-DPI probe.
            if (f <= 0f) {
                try {
                    int awareness;
                    // An unaware process gets 1, since scaling again would double it; otherwise
                    // the factor is DpiX/96, so 144 DPI gives 1.5. Any exception falls back to 1.
                    if (GetProcessDpiAwareness(IntPtr.Zero, out awareness) == 0 && awareness == 0) f = 1f;
                    else using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) f = g.DpiX / 96f;
                } catch { f = 1f; }
            }
            // Clamp to 1..2.5: an override of 0.5 becomes 1, and 3 becomes 2.5.
            if (f < 1f) f = 1f;
            if (f > 2.5f) f = 2.5f;
            Factor = f;
        }
        /// <summary>
        /// Worked numbers at Factor 1.5: 9pt becomes (9+1)*1.5 = 15pt, while 12pt becomes 18pt.
        /// </summary>
        static float Pt(float pt)
        {
            // 代码里常见 9/9.5pt 的小字号；≤9.6pt 先加 1 再按系数缩放
            return (pt <= 9.6f ? pt + 1f : pt) * Factor;
        }
        /// <summary>
        /// Each call creates a new Font sized in points after Pt.
        /// </summary>
        public static Font F(string family, float pt)
        {
            return new Font(family, Pt(pt), FontStyle.Regular, GraphicsUnit.Point);
        }
        public static Font F(string family, float pt, FontStyle style)
        {
            return new Font(family, Pt(pt), style, GraphicsUnit.Point);
        }
    }

    /// <summary>
    /// Parses the string table into number → text and turns "TRIGSTR_" references into that text.
    /// </summary>
    internal static class WtsTable
    {
        // war3map.wts：TRIGSTR_nnn 对应的文本（物编 Name 字段的间接引用靠它解析）
        public static Dictionary<int, string> Load(string path)
        {
            // A missing or unreadable file yields an empty table, so Resolve hands every value
            // back unchanged.
            Dictionary<int, string> d = new Dictionary<int, string>();
            if (!File.Exists(path)) return d;
            string[] lines;
            // Line endings are normalised so CRLF, lone CR and LF all split the same way.
            try { lines = Program.ReadSmart(path).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'); } catch { return d; }
            int i = 0;
            while (i < lines.Length)
            {
                string t = lines[i].Trim();
                if (!t.StartsWith("STRING", StringComparison.Ordinal)) { i++; continue; }
                // The id is the text after the first space, so "STRING 12" gives 12; a header
                // without a parsable number is skipped.
                int sp = t.IndexOf(' '); int id;
                if (sp < 0 || !int.TryParse(t.Substring(sp + 1).Trim(), out id)) { i++; continue; }
                while (i < lines.Length && lines[i].Trim() != "{") i++;
                i++;
                List<string> buf = new List<string>();
                // Body lines are kept untrimmed and joined with "\n"; only the whole text is
                // trimmed.
                while (i < lines.Length && lines[i].Trim() != "}") { buf.Add(lines[i]); i++; }
                // A repeated id overwrites the earlier text.
                d[id] = string.Join("\n", buf.ToArray()).Trim();
                i++; // 跳过 "}"
            }
            return d;
        }
        /// <summary>
        /// Example: "TRIGSTR_012" parses "012" as 12 and returns entry 12. A non-numeric suffix or
        /// unknown id returns the input, and null returns "". The prefix match ignores case.
        /// </summary>
        public static string Resolve(Dictionary<int, string> wts, string v)
        {
            if (v == null) return "";
            int id;
            string s;
            if (v.StartsWith("TRIGSTR_", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(v.Substring(8), out id) && wts.TryGetValue(id, out s)) return s;
            return v;
        }
    }

    /// <summary>
    /// Reads object modification files only to learn each object's id, parent and name; every other
    /// field is read just to stay aligned.
    /// </summary>
    internal static class ObjBin
    {
        // 物编二进制：版本号 + 原有物体表 + 自定义物体表；每条修改 = 字段代码 + 类型 [+ 两个 int（技能类布局）] + 值 + 结尾 4 字节
        static bool IsStrType(int vt) { return vt == 3 || vt == 10 || vt == 11; }
        /// <summary>
        /// Field codes come from Reader.CC, so a name field is any four-character code ending in
        /// "nam".
        /// </summary>
        static string TakeName(string fld, string val)
        {
            // 只取名字类字段（代码以 nam 结尾）
            return fld.Length >= 3 && fld.EndsWith("nam", StringComparison.OrdinalIgnoreCase) ? val.Trim() : "";
        }
        /// <summary>
        /// Consumes exactly one modification record so the next read starts on a record boundary.
        /// It returns "code\x01value" for string values and null otherwise. CC turns bytes below 32
        /// into '?', so the \x01 separator cannot occur inside the code.
        /// </summary>
        static string Mod(Reader r, bool abLayout)
        {
            string flid = r.CC();
            int vt = r.I32();
            // Skips the two extra ints that records carry when abLayout is set; Import sets it for
            // the .w3a, .w3d and .w3q files.
            if (abLayout) { r.I32(); r.I32(); }
            string sv = null;
            if (IsStrType(vt)) sv = r.Str();
            else if (vt == 5) r.Skip(1);
            else if (vt >= 0 && vt <= 40) r.Skip(4);
            else throw new InvalidDataException("valueType " + vt);
            // Skips the four trailing bytes that end every record.
            r.Skip(4);
            return sv != null ? flid + "\x01" + sv : null;
        }
        /// <summary>
        /// Parses one "C;" SYLK cell record starting after "C;". It updates column x and row y
        /// through the refs and returns the K value, or null if there is none. Example:
        /// "C;X3;Y2;K\"AHbz\"" sets x=3, y=2 and returns AHbz. A following "C;K5" has no X, so x
        /// becomes 4.
        /// </summary>
        static string SylkValue(string line, ref int x, ref int y)
        {
            // "C;Xn;Yn;Kv" → (列, 值)
            int i = 2;
            bool hasX = false;
            while (i < line.Length)
            {
                char c = line[i];
                if (c == 'X' || c == 'x' || c == 'Y' || c == 'y')
                {
                    i++;
                    int v = 0; bool any = false;
                    while (i < line.Length && line[i] >= '0' && line[i] <= '9') { v = v * 10 + (line[i] - '0'); i++; any = true; }
                    // An X or Y without digits is ignored and scanning continues after the letter.
                    if (!any) continue;
                    if (c == 'X' || c == 'x') { x = v; hasX = true; } else y = v;
                    continue;
                }
                // SLK 省略 X 表示列 +1
                if (c == 'K')
                {
                    i++; string v = line.Substring(i).Trim();
                    // Quoted values lose their outer quotes and doubled quotes collapse, so "a""b"
                    // yields a"b.
                    if (v.StartsWith("\"")) { v = v.Substring(1); if (v.EndsWith("\"")) v = v.Substring(0, v.Length - 1); v = v.Replace("\"\"", "\""); }
                    else { int semi = v.IndexOf(';'); if (semi >= 0) v = v.Substring(0, semi); v = v.Trim(); }
                    if (!hasX) x++;
                    return v;
                }
                // Any other character, including ';', is stepped over one at a time.
                i++;
            }
            if (!hasX) x++;
            return null;
        }
        /// <summary>
        /// Header row 1 locates the alias and code columns. Each later row's alias/code pair is
        /// committed when the row number changes or a non-cell line appears. It returns how many
        /// entries were created or given a parent.
        /// </summary>
        public static int LoadAbilityBases(string path, Dictionary<string, ObjEntry> dst)
        {
            // 技能基底（abilitydata.slk 的 alias → code）；逐行累积、换行时落定
            if (!File.Exists(path)) return 0;
            string[] ls;
            try { ls = File.ReadAllLines(path, Encoding.UTF8); } catch { return 0; }
            // col and row carry over between lines because SYLK may omit X or Y on a cell.
            int col = 0, row = 0, aliasC = -1, codeC = -1, curRow = -1;
            string alias = "", code = "";
            int created = 0;
            // Runs one step past the end so the final row's pair is committed.
            for (int li = 0; li <= ls.Length; li++)
            {
                bool last = li == ls.Length;
                string line = last ? "" : ls[li];
                string v = null;
                // Any line that is not a "C;" cell also sets last, which flushes the pending pair
                // before the line is skipped.
                if (!last && line.Length >= 3 && line[0] == 'C' && line[1] == ';') v = SylkValue(line, ref col, ref row);
                else last = true;
                if (last || row != curRow)
                {
                    // Only four-character ids that differ count. For example, alias "A001" with
                    // code "AHbz" sets Parent AHbz, while a base ability listed under its own code
                    // is skipped.
                    if (alias.Length == 4 && code.Length == 4 && alias != code)
                    {
                        ObjEntry e;
                        // An existing entry gets the base only if its Parent is still empty.
                        // Entries that already have a parent, such as custom abilities from .w3a,
                        // are left alone and not counted.
                        if (dst.TryGetValue(alias, out e)) { if (e.Parent.Length == 0) { e.Parent = code; e.FromSlkBase = true; created++; } }
                        else { e = new ObjEntry { Id = alias, Type = "技能", Parent = code, FromSlkBase = true }; dst[alias] = e; created++; }
                    }
                    alias = ""; code = ""; curRow = row;
                }
                if (v == null) continue;
                if (row == 1)
                {
                    // 表头行：定位 alias 与 code 列
                    if (v.Equals("alias", StringComparison.OrdinalIgnoreCase)) aliasC = col;
                    else if (v.Equals("code", StringComparison.OrdinalIgnoreCase)) codeC = col;
                }
                else if (aliasC >= 0 && col == aliasC) alias = v.Trim();
                else if (codeC >= 0 && col == codeC) code = v.Trim();
            }
            return created;
        }
        /// <summary>
        /// The layout is a version int, then the original-object table (id, a second code it
        /// ignores, record count, records), then the custom-object table (original id, new id,
        /// record count, records). It returns the number of objects read. Truncation or an unknown
        /// value type throws into the catch, and entries added before that point are kept.
        /// </summary>
        public static int Load(string path, string type, Dictionary<string, ObjEntry> dst, Dictionary<int, string> wts, bool abLayout)
        {
            if (!File.Exists(path)) return 0;
            byte[] all; try { all = File.ReadAllBytes(path); } catch { return 0; }
            Reader r = new Reader(all);
            int cnt = 0;
            // A count outside 0..300000 is taken as corrupt data and nothing is loaded.
            try { r.I32(); int origCount = r.I32(); if (origCount < 0 || origCount > 300000) return 0;
                for (int i = 0; i < origCount; i++)
                {
                    string id = r.CC(); r.CC(); int nm = r.I32();
                    // A bad record count stops parsing and returns what was counted so far.
                    if (nm < 0 || nm > 20000) return cnt; // 坏字节防爆
                    string a = "";
                    // The first non-empty name field wins, but every record is still read to
                    // advance the cursor.
                    for (int j = 0; j < nm; j++) { string nv = Mod(r, abLayout); if (nv != null && a.Length <= 0) { int sp = nv.IndexOf('\x01'); if (sp >= 0) { string s = TakeName(nv.Substring(0, sp), nv.Substring(sp + 1)); if (s.Length > 0) a = s; } } }
                    // An id containing '?' came from non-printable bytes; it is dropped only after
                    // its records were consumed.
                    if (id.IndexOf('?') >= 0) continue;
                    ObjEntry e;
                    if (!dst.TryGetValue(id, out e)) { e = new ObjEntry { Id = id, Type = type }; dst[id] = e; }
                    // Names from the original-object table fill only entries without a name, while
                    // custom-object names below always overwrite.
                    if (a.Length > 0 && e.Name.Length <= 0) e.F["Name"] = WtsTable.Resolve(wts, a);
                    cnt++;
                }
                int modCount = r.I32(); if (modCount < 0 || modCount > 300000) return cnt;
                for (int i = 0; i < modCount; i++)
                {
                    string orig = r.CC(); string custom = r.CC();
                    int nm = r.I32(); if (nm < 0 || nm > 20000) return cnt; // 坏字节防爆
                    string a = "";
                    for (int j = 0; j < nm; j++) { string nv = Mod(r, abLayout); if (nv != null && a.Length <= 0) { int sp = nv.IndexOf('\x01'); if (sp >= 0) { string s = TakeName(nv.Substring(0, sp), nv.Substring(sp + 1)); if (s.Length > 0) a = s; } } }
                    ObjEntry e;
                    if (!dst.TryGetValue(custom, out e)) { e = new ObjEntry { Id = custom, Type = type }; dst[custom] = e; }
                    // Every custom object takes its original id as Parent, which FillBaseNames
                    // later follows to inherit a name.
                    e.Parent = orig;
                    if (a.Length > 0) e.F["Name"] = WtsTable.Resolve(wts, a);
                    cnt++;
                }
            } catch { }
            return cnt;
        }
        /// <summary>
        /// A cursor over the byte array. Every read checks bounds first and throws
        /// EndOfStreamException, which is what aborts ObjBin.Load cleanly.
        /// </summary>
        class Reader
        {
            public byte[] B; public int O;
            public Reader(byte[] b) { B = b; }
            public int I32() { if (O + 4 > B.Length) throw new EndOfStreamException(); int v = BitConverter.ToInt32(B, O); O += 4; return v; }
            /// <summary>
            /// Four bytes read as ASCII, with anything outside 32..126 shown as '?'.
            /// </summary>
            public string CC() { if (O + 4 > B.Length) throw new EndOfStreamException(); char[] cs = new char[4]; for (int k = 0; k < 4; k++) { byte b = B[O + k]; cs[k] = (b >= 32 && b < 127) ? (char)b : '?'; } O += 4; return new string(cs); }
            /// <summary>
            /// Decodes UTF-8 up to the next zero byte and steps past it; with no terminator left,
            /// it throws.
            /// </summary>
            public string Str() { int z = Array.IndexOf(B, (byte)0, O); if (z < 0) throw new EndOfStreamException(); string s = Encoding.UTF8.GetString(B, O, z - O); O = z + 1; return s; }
            public void Skip(int n) { if (O + n > B.Length) throw new EndOfStreamException(); O += n; }
        }
    }

    /// <summary>
    /// Outcome of one import. Ok is set only on success, and Error otherwise. Kept says whether
    /// UnpackDir is the persistent location. Obj stays null unless some object names were loaded.
    /// </summary>
    internal class MapPackResult
    {
        public bool Ok; public bool Kept;
        public ObjTable Obj;
        public string Error = "";
        public string Label = "";
        public string MapPath = "";
        public string UnpackDir = "";
        public string[] Notes = new string[0];
        public string JPath = "";
        public string WtgPath = "";
        public string SrcKind = "地图包（.w3x/.w3m）";
        public string SrcNote = "";
        /// <summary>
        /// Each entry reads "name size", using Size for the size text.
        /// </summary>
        public List<string> Extracted = new List<string>();
        public string ObjSource = "";
    }

    internal static class MapPack
    {
        // 拖入的是带 W2L 标记的小文件：查同目录下同名的 lni 工程
        public static string FindLniProject(string mapPath)
        {
            try
            {
                FileInfo fi = new FileInfo(mapPath);
                if (!fi.Exists || fi.Length > 65536) return "";
                byte[] head = new byte[Math.Min(4096L, fi.Length)];
                using (FileStream s = File.OpenRead(mapPath)) s.Read(head, 0, head.Length);
                if (Encoding.ASCII.GetString(head).IndexOf("W2L", StringComparison.Ordinal) < 0) return "";
                string dir = Path.GetDirectoryName(Path.GetFullPath(mapPath)) ?? "";
                string name = Path.GetFileNameWithoutExtension(mapPath);
                // A file name that is only an extension makes the containing directory itself the
                // project candidate.
                string proj = name.Length > 0 ? Path.Combine(dir, name) : dir;
                if (File.Exists(Path.Combine(proj, "map", "war3map.j"))) return proj;
                return "";
            }
            catch { return ""; }
        }

        // 直接拖入的就是工程目录：脚本在 map\ 下
        public static MapPackResult FromLniProject(string projDir)
        {
            // Kept is true because the directory is the user's own project, which Import's
            // delete-and-recreate step never touches. Obj is left null here.
            MapPackResult res = new MapPackResult();
            // Trailing separators are trimmed first, so "C:\maps\foo\" is labelled "foo".
            res.Label = Path.GetFileName(projDir.TrimEnd('\\', '/'));
            res.MapPath = projDir;
            res.UnpackDir = Path.Combine(projDir, "map");
            res.Kept = true;
            res.SrcKind = "lni 工程（w3x2lni 解包目录）";
            string j = Path.Combine(res.UnpackDir, "war3map.j");
            if (!File.Exists(j)) { res.Error = "工程目录里没找到 map\\war3map.j"; return res; }
            res.JPath = j;
            string wtg = Path.Combine(res.UnpackDir, "war3map.wtg");
            if (File.Exists(wtg)) res.WtgPath = wtg;
            res.SrcNote = "按工程目录 source 检查（物体数据取自 table\\*.ini）";
            res.Ok = true;
            return res;
        }

        /// <summary>
        /// These files are written under the same names in the unpack directory, which is where the
        /// object loaders and WtsTable later look for them.
        /// </summary>
        static readonly string[] NeedFiles = { "war3map.j", "war3map.wtg", "war3map.wts", "war3map.w3u", "war3map.w3a", "war3map.w3t", "war3map.w3b", "war3map.w3d", "war3map.w3q", "war3map.w3h" };
        /// <summary>
        /// Archive paths of string files. LoadStrFile picks the target table from substrings of
        /// each path.
        /// </summary>
        static readonly string[] StrFiles = {
            "units\\ItemStrings.txt", "units\\ItemFuncStrings.txt",
            "units\\AbilityStrings.txt", "units\\CommonAbilityStrings.txt", "units\\CampaignAbilityStrings.txt",
            "units\\HumanAbilityStrings.txt", "units\\OrcAbilityStrings.txt", "units\\UndeadAbilityStrings.txt",
            "units\\NightElfAbilityStrings.txt", "units\\NeutralAbilityStrings.txt",
            "units\\UnitStrings.txt", "units\\CampaignUnitStrings.txt", "units\\HumanUnitStrings.txt",
            "units\\OrcUnitStrings.txt", "units\\UndeadUnitStrings.txt", "units\\NightElfUnitStrings.txt",
            "units\\NeutralUnitStrings.txt", "units\\CritterStrings.txt",
            "units\\UpgradeStrings.txt", "units\\CampaignUpgradeStrings.txt", "units\\HumanUpgradeStrings.txt",
            "units\\OrcUpgradeStrings.txt", "units\\UndeadUpgradeStrings.txt", "units\\NightElfUpgradeStrings.txt",
            "units\\NeutralUpgradeStrings.txt",
            "units\\AbilityBuffStrings.txt", "units\\CampaignAbilityBuffStrings.txt",
            "doodads\\DoodadStrings.txt",
        };

        /// <summary>
        /// Returns a result even on failure, with Error set. The archive is disposed in the finally
        /// block on every path.
        /// </summary>
        public static MapPackResult Import(string mapPath, string outDir, bool keep)
        {
            MapPackResult res = new MapPackResult();
            res.MapPath = mapPath;
            res.Label = Program.LabelOf(mapPath);
            MpqArchive mpq = MpqArchive.Open(mapPath);
            if (mpq == null) { res.Error = "打不开地图包（" + MpqArchive.LastError + "）"; return res; }
            try
            {
                // Only a Lua script without a JASS script is rejected; an archive holding both
                // continues.
                if (mpq.Has("war3map.lua") && !mpq.Has("war3map.j"))
                { res.Error = "这是 Lua 地图（war3map.lua），本工具只支持 JASS 图（war3map.j）"; return res; }

                // A persistent import goes under outDir and a temporary one under the temp folder,
                // both in a subfolder named after the sanitised label.
                string dir = keep
                    ? Path.Combine(outDir, "_解包", SanDir(res.Label))
                    : Path.Combine(Path.GetTempPath(), "war3map检查器_解包", SanDir(res.Label));
                // 同名图重用解包目录：先清掉上一次的旧文件
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                // Recreated empty, so files left from an earlier import of a same-named map cannot
                // be mistaken for this one's.
                Directory.CreateDirectory(dir);
                res.UnpackDir = dir;
                res.Kept = keep;

                List<string> notes = new List<string>();
                foreach (string f in NeedFiles)
                {
                    string bad;
                    byte[] data = mpq.Read(f, out bad);
                    if (data == null)
                    {
                        // A file that is simply absent comes back with an empty error and is
                        // skipped without a note.
                        if (bad.Length > 0) notes.Add(f + " 读取失败: " + bad);
                        continue;
                    }
                    string fp = Path.Combine(dir, f.Replace('/', '_'));
                    File.WriteAllBytes(fp, data);
                    res.Extracted.Add(f + " " + Size(data.Length));
                    if (f == "war3map.j") res.JPath = fp;
                    if (f == "war3map.wtg") res.WtgPath = fp;
                }
                // 包内文件被改名（war3map.j/wtg 名字换了但内容仍是 JASS/触发器）
                // → 按内容特征识别并提取
                if (res.JPath.Length == 0 || res.WtgPath.Length == 0)
                {
                    // The scan writes what it finds under the standard names in dir and returns
                    // name → path.
                    Dictionary<string, string> got = ScanRenamed(mpq, dir, res.JPath, res.WtgPath);
                    string gj, gw, gwt;
                    if (res.JPath.Length == 0 && got.TryGetValue("war3map.j", out gj)) { res.JPath = gj; notes.Add("脚本被改名为非标准名，已按内容识别并提取为 war3map.j"); }
                    if (res.WtgPath.Length == 0 && got.TryGetValue("war3map.wtg", out gw)) { res.WtgPath = gw; notes.Add("war3map.wtg 被改名，已按内容识别并提取"); }
                    if (got.TryGetValue("war3map.wts", out gwt)) notes.Add("war3map.wts 被改名，已按内容识别并提取");
                    // Records which names the content scan recovered, or a marker when it found
                    // none.
                    res.Extracted.Add("（内容识别：" + (got.Count > 0 ? string.Join("、", new List<string>(got.Keys).ToArray()) : "无") + "）");
                }
                res.Notes = notes.ToArray();
                if (res.JPath.Length == 0)
                { res.Error = "地图包里没有 war3map.j，按内容扫描也没找到 JASS 脚本。这种图通常是平台加密图（脚本被加密而非仅改名）；请用未加密版或作者给的 lni 工程。"; return res; }
                
                // 补记按内容识别出的 wtg/wts
                foreach (string ex in new string[] { "war3map.wtg", "war3map.wts" })
                {
                    string exp = Path.Combine(dir, ex);
                    // Adds a recovered file only if that exact "name size" entry is not listed
                    // yet, so a normally extracted file is not counted twice.
                    if (File.Exists(exp) && res.Extracted.IndexOf(ex + " " + Size(new FileInfo(exp).Length)) < 0)
                        res.Extracted.Add(ex + " " + Size(new FileInfo(exp).Length));
                }
                ObjTable t = new ObjTable();
                // LoadStd runs before any map file is read, so map objects are added on top of it.
                t.LoadStd();
                t.SourceDir = dir;
                // Without a string table, TRIGSTR names stay in their raw form.
                Dictionary<int, string> wts = WtsTable.Load(Path.Combine(dir, "war3map.wts"));
                int objLoaded = 0;
                objLoaded += ObjBin.Load(Path.Combine(dir, "war3map.w3u"), "单位", t.Unit, wts, false);
                // The ability, doodad and upgrade files use the record layout with two extra ints.
                objLoaded += ObjBin.Load(Path.Combine(dir, "war3map.w3a"), "技能", t.Ability, wts, true);
                objLoaded += ObjBin.Load(Path.Combine(dir, "war3map.w3t"), "物品", t.Item, wts, false);
                objLoaded += ObjBin.Load(Path.Combine(dir, "war3map.w3b"), "可破坏物", t.Destructable, wts, false);
                objLoaded += ObjBin.Load(Path.Combine(dir, "war3map.w3d"), "装饰物", t.Doodad, wts, true);
                objLoaded += ObjBin.Load(Path.Combine(dir, "war3map.w3q"), "科技", t.Upgrade, wts, true);
                objLoaded += ObjBin.Load(Path.Combine(dir, "war3map.w3h"), "魔法效果", t.Buff, wts, false);
                int strLoaded = 0;
                // String files are read only when present and non-empty; each one counts toward
                // strLoaded by how many new keys it added.
                foreach (string f in StrFiles)
                {
                    if (!mpq.Has(f)) continue;
                    string bad;
                    byte[] d = mpq.Read(f, out bad);
                    if (d == null || d.Length == 0) continue;
                    string fp = Path.Combine(dir, f.Replace('\\', '_').Replace('/', '_'));
                    File.WriteAllBytes(fp, d);
                    res.Extracted.Add(f + " " + Size(d.Length));
                    strLoaded += LoadStrFile(fp, f, t);
                }
                // SLK 化的图：技能基底在包内 abilitydata.slk → 补到技能表
                if (mpq.Has("units\\abilitydata.slk"))
                {
                    string bad;
                    byte[] slk = mpq.Read("units\\abilitydata.slk", out bad);
                    if (slk != null && slk.Length > 0)
                    {
                        string sp = Path.Combine(dir, "units_abilitydata.slk");
                        File.WriteAllBytes(sp, slk);
                        int c = ObjBin.LoadAbilityBases(sp, t.Ability);
                        if (c > 0) notes.Add("从包内 units\\abilitydata.slk 补了 " + c + " 个技能的基底（名字本体不在包里，标成「（基类）」）");
                        res.Notes = notes.ToArray();
                    }
                }
                // FinishNames runs before FillBaseNames, and FillBaseNames only touches entries
                // whose Name is still empty afterwards.
                t.FinishNames();
                FillBaseNames(t);
                // 由 SLK 基底补出、名字取自基底的技能标上「（基类）」
                foreach (ObjEntry be in t.Ability.Values)
                    if (be.FromSlkBase && be.NameFromBase && be.Name.Length > 0 && be.Suffix.Length <= 0) be.Suffix = "（基类）";
                if (strLoaded > 0) notes.Add("包内 units\\*Strings.txt 补了 " + strLoaded + " 条物编名字（SLK 化的图：数据在 .slk、名字在 Strings.txt）");
                res.Notes = notes.ToArray();
                // Obj is set only when something was loaded, so an import can succeed with Obj
                // null.
                if (objLoaded > 0 || strLoaded > 0) { res.Obj = t; res.ObjSource = "地图包内 war3map.w3u/.w3a/.w3t/.w3b/.w3d/.w3q/.w3h（名字经 war3map.wts 的 TRIGSTR 解析）" + (strLoaded > 0 ? " + 包内 units\\*Strings.txt（SLK 化图）" : ""); }
                res.SrcNote = "已解包到 " + dir;
                res.Ok = true;
                return res;
            }
            finally { mpq.Dispose(); }
        }
        // 改名包的内容扫描：war3map.j = 含 JASS 关键字；war3map.wtg = "WTG!"；war3map.wts = "STRING n"。
        // 各取最大者
        static Dictionary<string, string> ScanRenamed(MpqArchive mpq, string dir, string jDone, string wtgDone)
        {
            // Each block's first 2048 bytes are tested, and for each kind the largest qualifying
            // block wins. An index of -1 means nothing was found, and Dump ignores it.
            Dictionary<string, string> got = new Dictionary<string, string>(StringComparer.Ordinal);
            int bestJ = -1, bestW = -1, bestST = -1;
            long bestJLen = 0, bestWLen = 0, bestSTLen = 0;
            for (int b = 0; b < mpq.BlockCount; b++)
            {
                long fsize; uint fflg;
                if (!mpq.BlockInfo(b, out fsize, out fflg)) continue;
                // Blocks under 256 bytes or over 96 MB are skipped, as are encrypted blocks.
                if (fsize < 256 || fsize > 96 << 20 || (fflg & MpqArchive.ENCRYPTED) != 0) continue;
                byte[] h = mpq.ReadBlockHead(b, 2048);
                if (h == null || h.Length < 8) continue;
                // A UTF-8 byte-order mark is skipped only for the string-table test.
                int o = (h.Length > 3 && h[0] == 239 && h[1] == 187 && h[2] == 191) ? 3 : 0;
                if (h.Length > o + 7 && Encoding.ASCII.GetString(h, o, 6) == "STRING" && fsize > bestSTLen) { bestSTLen = fsize; bestST = b; }
                // The trigger marker is expected at bytes 0..3 of the block.
                if (h.Length > 8 && h[0] == 'W' && h[1] == 'T' && h[2] == 'G' && h[3] == '!' && fsize > bestWLen) { bestWLen = fsize; bestW = b; }
                // JASS scoring runs only while no script is known. It gives 1 each for "globals",
                // "endglobals", "endfunction" and "native ", and 2 each for "function main" and
                // the marker, with 2 needed. A header holding only "endglobals" scores 2 because
                // it also contains "globals". One holding only "endfunction" scores 1 and is
                // rejected.
                if (jDone.Length == 0)
                {
                    string txt = Encoding.UTF8.GetString(h);
                    int score = 0;
                    if (txt.IndexOf("globals", StringComparison.Ordinal) >= 0) score++;
                    if (txt.IndexOf("endglobals", StringComparison.Ordinal) >= 0) score++;
                    if (txt.IndexOf("function main", StringComparison.Ordinal) >= 0) score += 2;
                    if (txt.IndexOf("endfunction", StringComparison.Ordinal) >= 0) score++;
                    if (txt.IndexOf("native ", StringComparison.Ordinal) >= 0) score++;
                    if (txt.IndexOf("//W3x2lni Data", StringComparison.Ordinal) >= 0) score += 2;
                    if (score >= 2 && fsize > bestJLen) { bestJLen = fsize; bestJ = b; }
                }
            }
            // When a script was already extracted, bestJ stays -1 and nothing is written. The
            // string table is dumped whenever a candidate was found.
            Dump(mpq, bestJ, dir, "war3map.j", got);
            if (wtgDone.Length == 0) Dump(mpq, bestW, dir, "war3map.wtg", got);
            Dump(mpq, bestST, dir, "war3map.wts", got);
            return got;
        }

        /// <summary>
        /// The path is recorded only after the write succeeds, so callers never get a path to a
        /// missing file.
        /// </summary>
        static void Dump(MpqArchive mpq, int bi, string dir, string name, Dictionary<string, string> got)
        {
            if (bi < 0) return;
            string err;
            byte[] d = mpq.ReadBlock(bi, out err);
            if (d == null || d.Length <= 0) return;
            string fp = Path.Combine(dir, name);
            try { File.WriteAllBytes(fp, d); } catch { return; }
            got[name] = fp;
        }

        // 没有名字的物体按 Parent 链取名：先找同表的父物体，再找内建标准名
        static void FillBaseNames(ObjTable o)
        {
            // Tables are filled separately, and a parent is looked up only in the same table as
            // its child.
            Fill(o, o.Unit);
            Fill(o, o.Ability);
            Fill(o, o.Item);
            Fill(o, o.Buff);
            Fill(o, o.Upgrade);
            Fill(o, o.Destructable);
            Fill(o, o.Doodad);
        }

        /// <summary>
        /// Looks one level up per entry: first the parent's own name, then the standard name for
        /// the parent id. Whether a grandparent's name reaches an entry depends on the parent
        /// having been filled earlier in this pass.
        /// </summary>
        static void Fill(ObjTable o, Dictionary<string, ObjEntry> d)
        {
            foreach (ObjEntry e in d.Values)
            {
                if (e.Name.Length > 0) continue;
                ObjEntry p;
                if (e.Parent.Length > 0 && d.TryGetValue(e.Parent, out p) && p.Name.Length > 0) { e.Name = p.Name; e.NameFromBase = true; continue; }
                string s;
                if (e.Parent.Length > 0 && o.StdName.TryGetValue(e.Parent, out s)) { e.Name = s; e.NameFromBase = true; continue; }
            }
        }

        // SLK 化的图：名字在 units\*Strings.txt，
        // 这里按包内文件名归类解析（abilitybuffstrings 必须排在 abilitystrings 之前判断）
        static int LoadStrFile(string path, string internalName, ObjTable o)
        {
            // Every path under units\ contains "unit", so the unit test has to come after the
            // ability, item and upgrade tests. The first match wins, and CritterStrings lands in
            // the unit table.
            string n = internalName.ToLowerInvariant();
            string type;
            Dictionary<string, ObjEntry> dst;
            if (n.IndexOf("abilitybuff") >= 0) { type = "魔法效果"; dst = o.Buff; }
            else if (n.IndexOf("item") >= 0) { type = "物品"; dst = o.Item; }
            else if (n.IndexOf("ability") >= 0) { type = "技能"; dst = o.Ability; }
            else if (n.IndexOf("upgrade") >= 0) { type = "科技"; dst = o.Upgrade; }
            else if (n.IndexOf("critter") >= 0 || n.IndexOf("unit") >= 0) { type = "单位"; dst = o.Unit; }   // Human/Orc/Undead/NightElfUnitStrings 都含 "unit"
            else if (n.IndexOf("doodad") >= 0) { type = "装饰物"; dst = o.Doodad; }
            else return 0;
            // Counts only keys that ParseFile added; names it sets on entries already present are
            // not counted.
            int before = dst.Count;
            ObjTable.ParseFile(path, type, dst);
            return dst.Count - before;
        }

        /// <summary>
        /// For example, 1536 gives "1.5 KB" and 1048576 gives "1.0 MB".
        /// </summary>
        public static string Size(long n)
        {
            if (n >= 1048576) return (n / 1048576.0).ToString("0.0") + " MB";
            if (n >= 1024) return (n / 1024.0).ToString("0.0") + " KB";
            return n + " B";
        }

        /// <summary>
        /// Replaces characters not allowed in file names with '_', so "a:b" becomes "a_b". An empty
        /// result falls back to a fixed folder name.
        /// </summary>
        static string SanDir(string s)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
            string t = sb.ToString().Trim();
            return t.Length > 0 ? t : "地图";
        }
    }

    /// <summary>
    /// Plain record for one check result; every string field starts empty rather than null.
    /// </summary>
    internal class Finding
    {
        public string Category = "";
        public string Severity = "";
        public double Rate;
        public string Title = "";
        public string TriggerVar = "";
        public string TriggerKey = "";
        public string Events = "";
        public string FuncName = "";
        public string Evidence = "";
        public int Line;
        public string Advice = "";
        public string ExemptRule = "";
        public string Kind = "";
    }

    /// <summary>
    /// Per-function data. The name sets compare ordinally, and BadLoopLine and SelfRecLine start at
    /// -1.
    /// </summary>
    internal class FuncInfo
    {
        public string Name = "";
        public int Start;
        public int End;
        public List<string> Body = new List<string>();
        public HashSet<string> Calls = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> TimerChildren = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> ExecTriggers = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, int> C = new Dictionary<string, int>();
        public int BadLoopLine = -1;
        public int SelfRecLine = -1;
        public bool HasSelfRecursion;
    }

    /// <summary>
    /// Plain record for one trigger; string fields start empty and Events starts as an empty list.
    /// </summary>
    internal class TriggerInfo
    {
        public bool Repeatable;
        public string RepeatReason = "";
        public string Var = "";
        public string Key = "";
        public List<string> Events = new List<string>();
        public string ActionFunc = "";
    }
}
