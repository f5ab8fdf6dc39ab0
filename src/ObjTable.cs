/*
 * Builds a lookup of game objects from INI-style table files found near a given path, plus a
 * standard name list read from a text file or an embedded resource, and turns four-character
 * object codes into readable names. LoadFromNear drives the flow: LoadStd fills the three Std
 * dictionaries, a directory walk picks a table folder, ParseFile fills one dictionary per object
 * kind, and ResolveNames sets each entry's Name and Suffix from its own fields or its parent
 * chain. Resolve, NameOf and Annotate then read these shared dictionaries, preferring table names
 * and falling back to the standard list.
 */
using System;
using System.IO;

namespace War3MapCheck
{
    class ObjTable
    {
        /// <summary>
        /// One dictionary per object kind, keyed by the bracketed section id with ordinal,
        /// case-sensitive comparison; Find searches them in this declaration order, so an id
        /// present in two kinds resolves to the earlier one.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, ObjEntry> Unit=new System.Collections.Generic.Dictionary<string,ObjEntry>(StringComparer.Ordinal), Ability=new System.Collections.Generic.Dictionary<string,ObjEntry>(StringComparer.Ordinal), Item=new System.Collections.Generic.Dictionary<string,ObjEntry>(StringComparer.Ordinal), Buff=new System.Collections.Generic.Dictionary<string,ObjEntry>(StringComparer.Ordinal), Upgrade=new System.Collections.Generic.Dictionary<string,ObjEntry>(StringComparer.Ordinal), Destructable=new System.Collections.Generic.Dictionary<string,ObjEntry>(StringComparer.Ordinal), Doodad=new System.Collections.Generic.Dictionary<string,ObjEntry>(StringComparer.Ordinal);
        /// <summary>
        /// SourceDir stays empty when no table folder is found; Error holds the message of an
        /// exception raised while parsing or resolving, after which the remaining files are not
        /// read.
        /// </summary>
        public string SourceDir="", SourceNote="", Error="";
        /// <summary>
        /// Filled by ParseStd and keyed by object code: StdType from the first column, StdName from
        /// the third, StdSuffix from an optional fourth.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> StdName=new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal), StdSuffix=new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal), StdType=new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal);
        public int StdCount { get { return StdName.Count; } }
        /// <summary>
        /// Counts only entries from table files, not the standard list, so Annotate does nothing
        /// when only standard names are loaded.
        /// </summary>
        public bool Loaded { get { return Total > 0; } }

        public void LoadStd()
        {
            // Failures are swallowed, so a missing or unreadable list just leaves the standard
            // names empty.
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Tried in order: a TriggerData folder beside the executable, one two levels up,
                // then the executable folder itself; the first StdObjects.txt found wins and the
                // embedded copy is then not read.
                string[] cand = new string[] { Path.Combine(baseDir, "TriggerData"), Path.Combine(baseDir, "..", "..", "TriggerData"), baseDir };
                foreach (string root in cand)
                {
                    string f = Path.Combine(root, "StdObjects.txt");
                    if (File.Exists(f)) { ParseStd(File.ReadAllLines(f, System.Text.Encoding.UTF8)); return; }
                }
                // Fallback when no file exists on disk; folding CRLF before splitting on LF keeps
                // stray carriage returns out of the last column.
                string blob = ReadEmbeddedStd();
                if (blob != null) ParseStd(blob.Replace("\r\n", "\n").Split('\n'));
            }
            catch { }
        }

        /// <summary>
        /// Expects lines of type|code|name with an optional |suffix; lines with fewer than three
        /// columns or an empty code or name are skipped, and a later line with the same code
        /// overwrites the earlier one. Example: "X|abcd|Foo|(b)" gives StdType[abcd]=X,
        /// StdName[abcd]=Foo, StdSuffix[abcd]=(b).
        /// </summary>
        void ParseStd(string[] lines)
        {
            foreach (string line in lines)
            {
                if (line.Length == 0) continue;
                string[] p = line.Split('|');
                if (p.Length >= 3 && p[1].Length > 0 && p[2].Length > 0)
                {
                    StdType[p[1]] = p[0]; StdName[p[1]] = p[2];
                    if (p.Length >= 4 && p[3].Length > 0) StdSuffix[p[1]] = p[3];
                }
            }
        }

        /// <summary>
        /// Four-letter words that Annotate leaves unnamed, compared case-insensitively, unless the
        /// code is an actual table entry; matching the standard list is not enough to name them.
        /// </summary>
        static readonly string[] NOISE = { "Name", "Type", "Test", "True", "Null", "Data", "Text", "Hero", "Unit", "Item", "Abil", "Buff", "File", "Path", "Next", "Last", "Base", "None", "Auto", "Beta" };

        /// <summary>
        /// Matches colour-start markers (a pipe, c and eight hex digits) and the pipe codes r and n
        /// in either case.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex RX_COLOR = new System.Text.RegularExpressions.Regex("\\|c[0-9a-fA-F]{8}|\\|[rRnN]", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Returns the text of the first manifest resource whose name ends with StdObjects.txt, or
        /// null when none exists or reading throws.
        /// </summary>
        static string ReadEmbeddedStd()
        {
            try
            {
                System.Reflection.Assembly asm = typeof(ObjTable).Assembly;
                foreach (string n in asm.GetManifestResourceNames())
                {
                    if (n.EndsWith("StdObjects.txt", StringComparison.OrdinalIgnoreCase))
                        using (Stream s = asm.GetManifestResourceStream(n))
                        {
                            if (s == null) continue;
                            using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8)) return r.ReadToEnd();
                        }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Line-based parser: [id] opens or reopens an entry, key=value sets a scalar in F,
        /// key={...} on one line or across lines sets an array in A, _parent sets Parent, and a
        /// line starting with -- becomes the label of the next field. Sections already in dst are
        /// merged, so later keys overwrite earlier ones. A missing file is ignored without error.
        /// </summary>
        public static void ParseFile(string path, string type, System.Collections.Generic.Dictionary<string, ObjEntry> dst)
        {
            if (!File.Exists(path)) return;
            // Any mix of CRLF, CR and LF endings is folded to LF before splitting.
            string txt = File.ReadAllText(path, System.Text.Encoding.UTF8).Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = txt.Split('\n');
            ObjEntry cur = null;
            string lbl = "";
            string arrKey = "";
            System.Collections.Generic.List<string> buf = new System.Collections.Generic.List<string>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Inside a multi-line array every line up to a lone } is an element; blank lines
                // are skipped and the closing brace stores the collected elements under arrKey.
                if (arrKey.Length > 0)
                {
                    if (line == "}") { if (cur != null) cur.A[arrKey] = buf.ToArray(); arrKey = ""; buf.Clear(); continue; }
                    if (line.Length == 0) continue;
                    string t = line;
                    int eq = t.IndexOf('=');
                    // Elements written as index=value keep only the value, then one trailing comma
                    // and one pair of surrounding quotes are removed, e.g. 1 = "abc", becomes abc.
                    if (eq > 0) t = t.Substring(eq + 1).Trim();
                    if (t.EndsWith(",")) t = t.Substring(0, t.Length - 1).Trim();
                    if (t.Length >= 2 && t.StartsWith("\"") && t.EndsWith("\"")) t = t.Substring(1, t.Length - 2);
                    buf.Add(t);
                    continue;
                }
                if (line.Length == 0) continue;
                // The text after -- is held as the label for the next field; a new section header
                // clears it.
                if (line.StartsWith("--")) { lbl = line.Substring(2).Trim(); continue; }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string id = line.Substring(1, line.Length - 2).Trim();
                    ObjEntry o;
                    // A repeated section id reuses the existing entry instead of replacing it.
                    if (!dst.TryGetValue(id, out o)) { o = new ObjEntry(); o.Id = id; o.Type = type; dst[id] = o; }
                    cur = o; lbl = "";
                    continue;
                }
                // Key lines before the first section header are ignored, as are lines with no = or
                // with = as the first character.
                if (cur == null) continue;
                int eq2 = line.IndexOf('=');
                if (eq2 <= 0) continue;
                string key = line.Substring(0, eq2).Trim();
                string val = line.Substring(eq2 + 1).Trim();
                if (key == "_parent")
                {
                    // Only the leading quote is checked; the first and last characters are then
                    // both dropped.
                    if (val.Length >= 2 && val.StartsWith("\"")) val = val.Substring(1, val.Length - 2);
                    cur.Parent = val;
                    continue;
                }
                // A bare { opens a multi-line array; the pending label is attached now because it
                // is cleared before the elements are read.
                if (val == "{") { arrKey = key; buf.Clear(); if (lbl.Length > 0) cur.Lbl[key] = lbl; lbl = ""; continue; }
                // Inline array: {1, "a", k=2} becomes [1, a, 2] after splitting on commas,
                // dropping empty parts and stripping key= prefixes and quotes.
                if (val.StartsWith("{") && val.EndsWith("}"))
                {
                    string inner = val.Substring(1, val.Length - 2);
                    System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
                    foreach (string part in inner.Split(','))
                    {
                        string x = part.Trim();
                        if (x.Length == 0) continue;
                        int e2 = x.IndexOf('=');
                        if (e2 > 0) x = x.Substring(e2 + 1).Trim();
                        if (x.Length >= 2 && x.StartsWith("\"") && x.EndsWith("\"")) x = x.Substring(1, x.Length - 2);
                        list.Add(x);
                    }
                    cur.A[key] = list.ToArray();
                    if (lbl.Length > 0) cur.Lbl[key] = lbl;
                    lbl = "";
                    continue;
                }
                // Scalar value: one surrounding pair of quotes is removed, and a pending label is
                // consumed by this key.
                if (val.Length >= 2 && val.StartsWith("\"") && val.EndsWith("\"")) val = val.Substring(1, val.Length - 2);
                cur.F[key] = val;
                if (lbl.Length > 0) { cur.Lbl[key] = lbl; lbl = ""; }
            }
        }

        /// <summary>
        /// Checked in this order; the first field with non-blank text becomes the entry's own name.
        /// </summary>
        static readonly string[] NAME_FIELDS = { "Name", "Tip", "Bufftip", "Propernames" };

        /// <summary>
        /// Recomputes Name and Suffix for all seven kinds, the same pass LoadFromNear runs after
        /// parsing; parents are looked up only within the same kind.
        /// </summary>
        public void FinishNames()
        {
            ResolveNames(Unit, 0); ResolveNames(Ability, 0); ResolveNames(Item, 0); ResolveNames(Buff, 0); ResolveNames(Upgrade, 0); ResolveNames(Destructable, 0); ResolveNames(Doodad, 0);
        }

        /// <summary>
        /// Name lookup goes through up to three _parent steps. The parent is resolved first by a
        /// recursive call on a one-entry dictionary that still looks parents up in the whole table,
        /// so its Name and Suffix are final before the child borrows them.
        /// </summary>
        static void ResolveNames(System.Collections.Generic.Dictionary<string, ObjEntry> d, int depth, System.Collections.Generic.Dictionary<string, ObjEntry> all = null)
        {
            // Top-level calls pass no all, so parent lookups stay inside the dictionary being
            // resolved, meaning one object kind.
            all = all ?? d;
            foreach (ObjEntry e in d.Values)
            {
                // Own name is the trimmed text of the first non-blank field in NAME_FIELDS.
                string nm = ""; foreach (string f in NAME_FIELDS) { string v; if (e.F.TryGetValue(f, out v) && v.Trim().Length > 0) { nm = v.Trim(); break; } }
                string sfx = ""; string v2; if (e.F.TryGetValue("EditorSuffix", out v2)) sfx = v2.Trim();
                // 1) 沿 _parent 回溯（最多 3 层）：本体没有名字或后缀时，取上游的名字与后缀
                if (depth < 3 && e.Parent.Length > 0 && e.Parent != e.Id && all.TryGetValue(e.Parent, out ObjEntry p))
                {
                    // Example: entry B with no name whose parent A has Name Foo and Suffix (x)
                    // ends with Name Foo and Suffix (x), both FromBase flags set. A self-parent is
                    // skipped, and the depth limit bounds longer cycles such as A to B to A.
                    ResolveNames(new System.Collections.Generic.Dictionary<string, ObjEntry>(StringComparer.Ordinal) { { p.Id, p } }, depth + 1, all);
                    if (nm.Length == 0 && p.Name.Length > 0) { nm = p.Name; e.NameFromBase = true; }
                    if (sfx.Length == 0 && p.Suffix.Length > 0) { sfx = p.Suffix; e.SuffixFromBase = true; }
                }
                // 2) 只有后缀没有名字 → 拿后缀当名字
                if (nm.Length == 0 && sfx.Length > 0) { nm = sfx; sfx = ""; e.NameFromBase = false; }
                // Assigned on every call, so resolving again starts over from the raw fields.
                e.Name = nm; e.Suffix = sfx;
            }
        }

        public static string Clean(string s)
        {
            // Null, empty and pipe-free strings are returned unchanged without running the regex;
            // otherwise markers are removed and the result is trimmed.
            if (string.IsNullOrEmpty(s) || s.IndexOf('|') < 0) return s;
            return RX_COLOR.Replace(s, "").Trim();
        }

        // 仿游戏的后缀拼接：括号 / - + / 等符号型后缀直接贴在名字后面，文字型后缀才加空格
        public static string JoinSuffix(string name, string sfx)
        {
            // Example: name Foo with suffix (x) gives Foo(x); with suffix Bar gives Foo Bar. An
            // empty name returns the trimmed suffix alone.
            if (string.IsNullOrEmpty(sfx)) return name;
            string s = sfx.Trim();
            if (s.Length == 0) return name;
            if (name.Length == 0) return s;
            char c0 = s[0];
            // Half-width and full-width bracket and colon forms both count as symbol starters.
            bool sym = c0 == '(' || c0 == '（' || c0 == '[' || c0 == '【' || c0 == '-' || c0 == '+' || c0 == '/' || c0 == '\u00b7' || c0 == '.' || c0 == ':' || c0 == '：';
            return name + (sym ? "" : " ") + s;
        }

        /// <summary>
        /// Joins first and cleans after, so colour codes in either part are removed from the
        /// combined text.
        /// </summary>
        public static string Display(ObjEntry e) { return Clean(JoinSuffix(e.Name, e.Suffix)); }

        /// <summary>
        /// Always returns a table; standard names load first, and when no table folder is found the
        /// table holds only those, with Loaded false.
        /// </summary>
        public static ObjTable LoadFromNear(string startPath)
        {
            ObjTable t = new ObjTable();
            t.LoadStd();
            // 在地图所在目录及其上几层里找 table/ 或 map/table/
            string src = null;
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(startPath));
                // k runs from 0 to 3, so the start directory and up to three ancestors are
                // checked; at each level table/ holding ability.ini or unit.ini is preferred over
                // map/table/, which needs ability.ini.
                for (int k = 0; k < 4 && dir != null; k++, dir = Path.GetDirectoryName(dir))
                {
                    string c = Path.Combine(dir, "table");
                    if (Directory.Exists(c) && (File.Exists(Path.Combine(c, "ability.ini")) || File.Exists(Path.Combine(c, "unit.ini")))) { src = c; break; }
                    string m = Path.Combine(dir, "map", "table");
                    if (Directory.Exists(m) && File.Exists(Path.Combine(m, "ability.ini"))) { src = m; break; }
                }
            }
            catch { }
            if (src == null) return t;
            t.SourceDir = src;
            try
            {
                // Each missing INI is skipped by ParseFile; the label passed here becomes every
                // entry's Type and prefixes its name in Resolve.
                ParseFile(Path.Combine(t.SourceDir, "unit.ini"), "单位", t.Unit);
                ParseFile(Path.Combine(t.SourceDir, "ability.ini"), "技能", t.Ability);
                ParseFile(Path.Combine(t.SourceDir, "item.ini"), "物品", t.Item);
                ParseFile(Path.Combine(t.SourceDir, "buff.ini"), "魔法效果", t.Buff);
                ParseFile(Path.Combine(t.SourceDir, "upgrade.ini"), "科技", t.Upgrade);
                ParseFile(Path.Combine(t.SourceDir, "destructable.ini"), "可破坏物", t.Destructable);
                ParseFile(Path.Combine(t.SourceDir, "doodad.ini"), "装饰物", t.Doodad);
                // Same pass as FinishNames; an exception stops the remaining steps and leaves the
                // table partly filled, with the message in Error.
                ResolveNames(t.Unit, 0); ResolveNames(t.Ability, 0); ResolveNames(t.Item, 0); ResolveNames(t.Buff, 0); ResolveNames(t.Upgrade, 0); ResolveNames(t.Destructable, 0); ResolveNames(t.Doodad, 0);
            }
            catch (Exception e) { t.Error = e.Message; }
            return t;
        }

        /// <summary>
        /// Null or empty codes return null; otherwise the first kind in fixed order (unit, ability,
        /// item, buff, upgrade, destructable, doodad) holding the code wins.
        /// </summary>
        public ObjEntry Find(string code) { ObjEntry e; if (string.IsNullOrEmpty(code)) return null; if (Unit.TryGetValue(code, out e)) return e; if (Ability.TryGetValue(code, out e)) return e; if (Item.TryGetValue(code, out e)) return e; if (Buff.TryGetValue(code, out e)) return e; if (Upgrade.TryGetValue(code, out e)) return e; if (Destructable.TryGetValue(code, out e)) return e; if (Doodad.TryGetValue(code, out e)) return e; return null; }
        public int Total { get { return Unit.Count + Ability.Count + Item.Count + Buff.Count + Upgrade.Count + Destructable.Count + Doodad.Count; } }

        // 类型「显示名」；只在标准库里有的带 (标准)
        public string Resolve(string code)
        {
            // A table entry yields its own or inherited name, else the standard name marked as
            // standard, else an unrenamed placeholder. Codes only in the standard list use StdType
            // or a generic type word, and unknown codes give an empty string.
            ObjEntry e = Find(code);
            string std, sfx;
            if (e != null)
            {
                if (e.Name.Length > 0) return e.Type + "「" + Display(e) + "」";
                if (StdName.TryGetValue(code, out std)) { StdSuffix.TryGetValue(code, out sfx); return e.Type + "「" + Clean(JoinSuffix(std, sfx ?? "")) + "」(标准)"; }
                return e.Type + "「(未改名)」";
            }
            if (StdName.TryGetValue(code, out std))
            {
                string type; if (!StdType.TryGetValue(code, out type)) type = "对象";
                StdSuffix.TryGetValue(code, out sfx);
                return type + "「" + Clean(JoinSuffix(std, sfx ?? "")) + "」(标准)";
            }
            return "";
        }

        /// <summary>
        /// Same lookup order as Resolve, but returns just the cleaned name with no type or marker,
        /// and an empty string when nothing is known.
        /// </summary>
        public string NameOf(string code)
        {
            ObjEntry e = Find(code);
            string std, sfx;
            if (e != null)
            {
                if (e.Name.Length > 0) return Display(e);
                if (StdName.TryGetValue(code, out std)) { StdSuffix.TryGetValue(code, out sfx); return Clean(JoinSuffix(std, sfx ?? "")); }
                return "";
            }
            if (StdName.TryGetValue(code, out std)) { StdSuffix.TryGetValue(code, out sfx); return Clean(JoinSuffix(std, sfx ?? "")); }
            return "";
        }

        public string BuffsOf(ObjEntry e) { return JoinResolved(e.List("BuffID")); }
        public string AbilityListOf(ObjEntry e) { return JoinResolved(e.List("abilList")); }

        /// <summary>
        /// Codes Resolve cannot name are kept as the raw code, so an empty element from a trailing
        /// comma stays an empty item; results are joined with the Chinese enumeration comma.
        /// </summary>
        string JoinResolved(string[] codes)
        {
            System.Collections.Generic.List<string> outList = new System.Collections.Generic.List<string>();
            foreach (string c in codes) { string r = Resolve(c); outList.Add(r.Length > 0 ? r : c); }
            return string.Join("、", outList.ToArray());
        }

        // 给文本里独立出现的四字符编码后面补上「名字」
        public string Annotate(string text)
        {
            // Returns the input unchanged when no table entries are loaded, even if standard names
            // exist.
            if (!Loaded || string.IsNullOrEmpty(text)) return text;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length + 32);
            int i = 0;
            while (i < text.Length)
            {
                char ch = text[i];
                bool four = IsCodeChar(ch) && i + 3 < text.Length && IsCodeChar(text[i + 1]) && IsCodeChar(text[i + 2]) && IsCodeChar(text[i + 3]);
                // A run counts only when it is exactly four code characters bounded by non-code
                // characters or the string ends; in abcde no position qualifies, so the scan
                // copies it one character at a time.
                bool alone = four && (i == 0 || !IsCodeChar(text[i - 1])) && (i + 4 >= text.Length || !IsCodeChar(text[i + 4]));
                if (alone)
                {
                    string code = text.Substring(i, 4);
                    string nm = NameOf(code);
                    // Noise words are suppressed only when not table entries, so a real table
                    // object with such a code is still named.
                    if (Find(code) == null && IsNoise(code)) nm = "";
                    sb.Append(code);
                    if (nm.Length > 0) sb.Append('「').Append(nm).Append('」');
                    i += 4;
                    continue;
                }
                sb.Append(ch);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// ASCII letters and digits only; any other character, including non-ASCII letters, bounds
        /// a code.
        /// </summary>
        static bool IsCodeChar(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'); }

        // 四字符串里还有这组只是英文单词，别被当成对象编码
        static bool IsNoise(string s)
        {
            foreach (string w in NOISE) if (string.Equals(w, s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>一个物体（单位 / 技能 / 物品…）：F 是普通字段，A 是数组字段，Lbl 是字段的中文标签</summary>
    class ObjEntry
    {
        public string Id = "", Type = "", Parent = "", Name = "", Suffix = "";
        /// <summary>
        /// NameFromBase and SuffixFromBase record that ResolveNames took the value from a parent.
        /// </summary>
        public bool FromSlkBase, NameFromBase, SuffixFromBase;
        /// <summary>
        /// All three maps compare keys ordinally, so field names are case-sensitive.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> F = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        public System.Collections.Generic.Dictionary<string, string[]> A = new System.Collections.Generic.Dictionary<string, string[]>(StringComparer.Ordinal);
        public System.Collections.Generic.Dictionary<string, string> Lbl = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);

        // 数组字段优先；否则把普通字段按逗号拆开
        public string[] List(string key)
        {
            string[] a; string v;
            if (A.TryGetValue(key, out a)) return a;
            // Split does no trimming, so "a, b" yields a and " b", and an empty value yields one
            // empty element.
            if (F.TryGetValue(key, out v)) return v.Split(',');
            return new string[0];
        }
    }
}
