/*
 * Parses a map's binary trigger file into a tree of events, conditions, actions and calls. It
 * renders each trigger as indented text and records which trigger variables each trigger runs,
 * with what parameters and under what guarding conditions. LoadTriggerData first fills the shared
 * UI table by merging a TriggerData.txt/TriggerStrings.txt pair with per-type lni files, found on
 * disk or among embedded resources. The parser needs that table because each definition's argument
 * count tells it how many arguments to read. Load drives the rest: it reads the header, categories
 * and variables through the shared Reader, then reads each trigger's tree, flattens it into Lines,
 * scans it for gg_trg_ references and runs ExtractCalls. TitleOf and TemplateOf look up display
 * names and templates in the same table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace War3MapCheck
{
    // ============================================================
    //  WtgLoader — 解析地图自带的触发器文件 war3map.wtg
    //  显示名与参数定义来自 TriggerData（TriggerData.txt、
    //  TriggerStrings.txt 与各类型的 lni 定义文件）。
    // ============================================================
    static class WtgLoader
    {
        /// <summary>
        /// Exact function names that WalkCall, CollectGates and CollectCondGroup compare with
        /// ordinal equality. A function whose name differs in the data gets no call tracking and no
        /// gate collection.
        /// </summary>
        private const string FN_RUN = "YDWEExecuteTriggerMultiple";
        private const string FN_SETLOCAL = "YDWESetAnyTypeLocalVariable";
        private const string FN_SETARRAY = "YDWESetAnyTypeLocalArray";
        private const string FN_GETLOCAL = "YDWEGetAnyTypeLocalVariable";
        private const string FN_IF = "IfThenElseMultiple";
        private const string FN_OR = "OrMultiple";
        private const string FN_AND = "AndMultiple";

        // ---------------- ECA 类型 ----------------
        // 0=事件 1=条件 2=动作 3=调用
        private static string TypeLabel(int type)
        {
            // Any code other than 0 or 1, including 3 and out-of-range codes, falls through to the
            // action label, so top-level calls are grouped with actions.
            if (type == 0) return "事件";
            if (type == 1) return "条件";
            return "动作";
        }

        /// <summary>
        /// Order matters. NewUi creates one table per entry and ReadLni loads one file per entry in
        /// this order. TitleOf and TemplateOf also fall back through the types in this order, so an
        /// event definition wins over a same-named action.
        /// </summary>
        private static readonly string[] TYPES = {
            "event", "condition", "action", "call",
        };

        // 段名 -> 类型
        private static readonly Dictionary<string, string> SECT_TYPE =
            new Dictionary<string, string>
        {
            { "TriggerEvents", "event" },
            { "TriggerConditions", "condition" },
            { "TriggerActions", "action" },
            { "TriggerCalls", "call" },
        };
        // 名称段名 -> 类型
        private static readonly Dictionary<string, string> STR_SECT =
            new Dictionary<string, string>
        {
            { "TriggerEventStrings", "event" },
            { "TriggerConditionStrings", "condition" },
            { "TriggerActionStrings", "action" },
            { "TriggerCallStrings", "call" },
        };

        // 带子动作列表的函数 -> 各子列表的标签
        private static readonly Dictionary<string, string[]> MULTI =
            new Dictionary<string, string[]>
        {
            { "YDWERegionMultiple", new[] { "动作" } },
            { "YDWEEnumUnitsInRangeMultiple", new[] { "动作" } },
            { "YDWEForLoopLocVarMultiple", new[] { "动作" } },
            { "YDWETimerStartMultiple", new[] { "动作", "动作" } },
            { "YDWERegisterTriggerMultiple", new[] { "事件", "动作", "动作" } },
            { "YDWEExecuteTriggerMultiple", new[] { "动作" } },
            { "IfThenElseMultiple", new[] { "条件", "动作", "否则" } },
            { "ForLoopAMultiple", new[] { "动作" } },
            { "ForLoopBMultiple", new[] { "动作" } },
            { "ForLoopVarMultiple", new[] { "动作" } },
            { "ForGroupMultiple", new[] { "动作" } },
            { "EnumDestructablesInRectAllMultiple", new[] { "动作" } },
            { "EnumDestructablesInCircleBJMultiple", new[] { "动作" } },
            { "ForForceMultiple", new[] { "动作" } },
            { "EnumItemsInRectBJMultiple", new[] { "动作" } },
            { "AndMultiple", new[] { "条件" } },
            { "OrMultiple", new[] { "条件" } },
        };

        // ---------------- UI 配置 ----------------
        // type -> (函数名 -> 定义)
        private static Dictionary<string, Dictionary<string, UiDef>> UI =
            NewUi();

        /// <summary>
        /// Holds the path of every file LoadText found, plus "(内嵌)"-prefixed names for embedded
        /// resources. LoadTriggerData replaces it with a fresh list on each load.
        /// </summary>
        private static List<string> LoadLog = new List<string>();

        /// <summary>
        /// One cursor shared by ReadArg, ReadEca, ReadEcaInto and ReadEcas. Each read advances it,
        /// so the calls must follow the exact byte order of the file. Load swaps in a new instance
        /// for each file.
        /// </summary>
        private static Reader reader = new Reader();

        /// <summary>
        /// One function definition. Args holds argument type names in order, without "nothing"
        /// entries. Its length is the number of arguments ReadEcaInto reads for each use of the
        /// function, so a wrong count misaligns every later read.
        /// </summary>
        private class UiDef
        {
            public string Name = "";
            public string Title = "";
            public string Template = "";
            public string Category = "";
            public List<string> Args = new List<string>();
        }

        /// <summary>
        /// Builds an empty table with one ordinal, case-sensitive dictionary per TYPES entry, so
        /// UI[type] in Ensure and MergeInto always finds those four keys.
        /// </summary>
        private static Dictionary<string, Dictionary<string, UiDef>> NewUi()
        {
            var d = new Dictionary<string, Dictionary<string, UiDef>>(
                StringComparer.Ordinal);
            foreach (string t in TYPES) d[t] = new Dictionary<string, UiDef>(
                StringComparer.Ordinal);
            return d;
        }

        /// <summary>
        /// Returns null when either the type or the name is absent. Unlike Ensure it never adds
        /// entries, so lookups during parsing cannot grow the table.
        /// </summary>
        private static UiDef Get(string type, string name)
        {
            Dictionary<string, UiDef> t;
            UiDef u;
            if (UI.TryGetValue(type, out t) && t.TryGetValue(name, out u))
                return u;
            return null;
        }

        /// <summary>
        /// Returns the existing definition, or creates one holding only its name. The type must be
        /// a TYPES entry, because UI[type] throws for any other key. Repeated lines for one name
        /// therefore update a single object field by field.
        /// </summary>
        private static UiDef Ensure(string type, string name)
        {
            var t = UI[type];
            UiDef u;
            if (!t.TryGetValue(name, out u))
            {
                u = new UiDef(); u.Name = name; t[name] = u;
            }
            return u;
        }

        // 候选根目录 = [工具目录\TriggerData] + 本机固定的数据目录
        private static List<string> Roots()
        {
            // This order is LoadText's search order. A TriggerData folder next to the executable
            // comes first, and only if it exists; the two fixed local folders follow whether or
            // not they exist. The list is rebuilt on every call.
            var r = new List<string>();
            try {
                string jt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "TriggerData");
                if (Directory.Exists(jt)) r.Add(jt);
            } catch { }
            r.Add("E:\\Warcraft III Frozen Throne\\KKWE插件 2309\\share\\mpq");
            r.Add("E:\\Warcraft III Frozen Throne\\w3x2lni_zhCN_v2.5.2\\data\\zhCN-1.24.4");
            return r;
        }

        private static string LoadText(string name)
        {
            // The name is searched first with forward slashes as given, then, if it starts with
            // "ui/", without that prefix. Example: "ui/TriggerData.txt" is tried in every root,
            // then "TriggerData.txt" in every root, and only after that both forms among embedded
            // resources.
            name = name.Replace('\\', '/');
            var names = new List<string>();
            names.Add(name);
            if (name.StartsWith("ui/")) names.Add(name.Substring(3));
            foreach (string n in names)
            {
                foreach (string r in Roots())
                {
                    // An error from an odd path or an unreadable file is swallowed and the search
                    // moves on to the next root. The first existing file wins and is read as
                    // UTF-8.
                    try
                    {
                        string f = Path.Combine(r,
                            n.Replace('/', Path.DirectorySeparatorChar));
                        if (File.Exists(f))
                        {
                            LoadLog.Add(f);
                            return File.ReadAllText(f, Encoding.UTF8);
                        }
                    }
                    catch { }
                }
            }
            // 文件没找到：改读「内嵌资源」（编译进 .exe 的同一批 UI 文件），
            // 这样分发时只带 .exe 就能翻译。
            foreach (string n in names)
            {
                string txt = LoadEmbedded(n);
                if (txt != null) { LoadLog.Add("(内嵌)" + n); return txt; }
            }
            // Null means neither disk nor resources held the file; callers treat that as an absent
            // source and skip it.
            return null;
        }

        // 从本程序集的内嵌资源里按相对路径找一份 UI 文件（资源名 = 相对路径的
        // 点分形式，如 TriggerData.ui.event.txt）。找不到返回 null。
        private static string LoadEmbedded(string rel)
        {
            try
            {
                var asm = typeof(WtgLoader).Assembly;
                // Example: "ui/extra/event.txt" becomes "ui.extra.event.txt". That matches a
                // resource of exactly that name, or any name ending in ".ui.extra.event.txt",
                // ignoring case. The first match in manifest order is returned.
                string key = rel.Replace('\\', '.').Replace('/', '.');
                foreach (string rn in asm.GetManifestResourceNames())
                {
                    if (!rn.Equals(key, StringComparison.OrdinalIgnoreCase) &&
                        !rn.EndsWith("." + key, StringComparison.OrdinalIgnoreCase)) continue;
                    using (var s = asm.GetManifestResourceStream(rn))
                    {
                        if (s == null) continue;
                        using (var sr = new StreamReader(s, Encoding.UTF8))
                            return sr.ReadToEnd();
                    }
                }
            }
            catch { }
            return null;
        }

        private static bool HasFile(string name) { return LoadText(name) != null; }

        // ---------------- 引号感知 ----------------
        private static List<string> SplitQuoted(string s, char sep)
        {
            // Splits on sep only outside double quotes, and quotes are kept in the fields.
            // Example: a,"b,c",d gives a | "b,c" | d.
            var r = new List<string>();
            int cur = 0; int mode = 0;
            for (int i = 0; i < s.Length; ++i)
            {
                char c = s[i];
                if (mode == 0)
                {
                    if (c == '"') mode = 1;
                    else if (c == sep) { r.Add(s.Substring(cur, i - cur)); cur = i + 1; }
                }
                else if (c == '"') mode = 0;
            }
            // Text after the last separator is added only if at least one character remains. So
            // "a," gives just a, and an empty string gives an empty list.
            if (cur <= s.Length - 1) r.Add(s.Substring(cur));
            return r;
        }

        private static IEnumerable<string> SplitLines(string s)
        {
            // Turns CRLF and lone CR into LF before splitting, so any line ending gives the same
            // lines. A final newline yields one trailing empty string, which the parsers skip.
            return s.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        // ---------------- TriggerData.txt + TriggerStrings.txt ----------------
        // TriggerData.txt 给参数与分类；TriggerStrings.txt 给「显示名」与模板。
        private static Dictionary<string, Dictionary<string, UiDef>> ReadCompact(string prefix)
        {
            // Ensure writes into the static UI table. The method therefore points UI at a fresh
            // table while parsing, returns that table, and leaves UI as it was on return.
            var saved = UI;
            UI = NewUi();
            string dataText = LoadText(prefix + "ui/TriggerData.txt");
            if (dataText != null)
            {
                string sect = null;
                foreach (string raw in SplitLines(dataText))
                {
                    string ln = raw.TrimEnd();
                    if (ln.Length == 0 || ln.StartsWith("//")) continue;
                    // A bracketed line switches the current section. Keys before the first
                    // section, or in sections not listed in SECT_TYPE, are ignored.
                    if (ln.StartsWith("[") && ln.EndsWith("]")) { sect = ln.Substring(1, ln.Length - 2); continue; }
                    int eq = ln.IndexOf('=');
                    if (eq < 0) continue;
                    string key = ln.Substring(0, eq);
                    string val = ln.Substring(eq + 1);
                    string type;
                    if (sect == null || !SECT_TYPE.TryGetValue(sect, out type)) continue;
                    // Plain keys define argument lists. The value's first field is skipped (the
                    // first three for calls), and every later field except "nothing" is an
                    // argument type. Example in an action section: Foo=0,integer,nothing,real
                    // gives Args [integer, real]. A later line with the same key replaces the
                    // list.
                    if (!key.StartsWith("_"))
                    {
                        var args = SplitQuoted(val, ',');
                        int argStart = (type == "call" ? 3 : 1);
                        var argList = new List<string>();
                        for (int i = argStart; i < args.Count; ++i)
                            if (args[i] != "nothing") argList.Add(args[i]);
                        Ensure(type, key).Args = argList;
                    }
                    else if (key.EndsWith("_Category"))
                    {
                        // Strips the leading underscore and the trailing "_Category". Example:
                        // _Foo_Category has length 13, so Substring(1, 13 - 1 - 9) gives Foo, and
                        // Foo's Category becomes the trimmed value.
                        string fn = key.Substring(1, key.Length - 1 - "_Category".Length);
                        Ensure(type, fn).Category = val.Trim();
                    }
                }
            }

            string strText = LoadText(prefix + "ui/TriggerStrings.txt");
            if (strText != null)
            {
                string sect = null;
                foreach (string raw in SplitLines(strText))
                {
                    string ln = raw.TrimEnd();
                    if (ln.Length == 0 || ln.StartsWith("//")) continue;
                    if (ln.StartsWith("[") && ln.EndsWith("]")) { sect = ln.Substring(1, ln.Length - 2); continue; }
                    int eq = ln.IndexOf('=');
                    if (eq < 0) continue;
                    string key = ln.Substring(0, eq);
                    string val = ln.Substring(eq + 1);
                    string sectS;
                    // Keys ending in Hint are skipped. Ensure below can create entries that get a
                    // title or template but no argument list, and such a function consumes no
                    // arguments when the wtg is read.
                    if (sect == null || !STR_SECT.TryGetValue(sect, out sectS) || key.EndsWith("Hint"))
                        continue;
                    UiDef cur = Ensure(sectS, key);
                    val = val.Trim();
                    // A quoted value becomes the template with its quotes trimmed, and an unquoted
                    // non-empty value becomes the title. Once either is set, later lines for the
                    // same key do not overwrite it.
                    if (val.StartsWith("\""))
                    {
                        if (cur.Template.Length == 0)
                            cur.Template = val.Trim('"');
                    }
                    else if (val.Length > 0 && cur.Title.Length == 0)
                    {
                        cur.Title = val;
                    }
                }
            }
            var result = UI;
            UI = saved;
            return result;
        }

        // ---------------- lni 格式（<type>.txt）----------------
        private static Dictionary<string, Dictionary<string, UiDef>> ReadLni(string prefix)
        {
            // Like ReadCompact, parses into a temporary UI table and restores the live one
            // afterwards. Each type's file is <prefix><type>.txt; for example, prefix "ui/extra/"
            // and type event give ui/extra/event.txt. A missing file skips that type.
            var saved = UI;
            UI = NewUi();
            foreach (string ty in TYPES)
            {
                string text = LoadText(prefix + ty + ".txt");
                if (text == null) continue;
                UiDef cur = null;
                // Collects one slot per argument block of the current section. The slots become
                // cur.Args when the next section starts or the file ends.
                List<string> pendingArgs = new List<string>();
                bool longStr = false;
                foreach (string raw in SplitLines(text))
                {
                    string ln = raw.Trim();
                    // Inside a multi-line [[...]] value, every line is dropped until one contains
                    // ]], so text in the value is never read as sections or keys.
                    if (longStr) { if (ln.Contains("]]")) longStr = false; continue; }
                    if (ln.Length == 0 || ln.StartsWith("//")) continue;
                    // This test must come before the section test: a line like [[x]] also starts
                    // with [ and ends with ], and would otherwise start a new definition. Blocks
                    // before any section add no slot.
                    if (ln.StartsWith("[["))
                    {
                        // 参数块：先占一个槽，类型由随后的 type= 填入
                        if (cur != null) pendingArgs.Add("");
                        continue;
                    }
                    if (ln.StartsWith("[") && ln.EndsWith("]"))
                    {
                        if (cur != null) FinishArgs(cur, pendingArgs);
                        string rawSec = ln.Substring(1, ln.Length - 2).Trim();
                        // Section names may be quoted, so ["Foo"] and [Foo] both name Foo. A
                        // section repeated in one file updates the same definition, but its
                        // argument list is rebuilt from the later section alone.
                        if (rawSec.Length >= 2 && rawSec.StartsWith("\"") &&
                            rawSec.EndsWith("\""))
                            rawSec = rawSec.Substring(1, rawSec.Length - 2);
                        cur = Ensure(ty, rawSec);
                        pendingArgs = new List<string>();
                        continue;
                    }
                    int eq = ln.IndexOf('=');
                    if (eq < 0 || cur == null) continue;
                    string key = ln.Substring(0, eq).Trim();
                    string val = ln.Substring(eq + 1).Trim();
                    if (val.Length >= 2 && val.StartsWith("\"") && val.EndsWith("\""))
                        val = val.Substring(1, val.Length - 2);
                    // A type= line before any [[ block is ignored. An argument block without type=
                    // keeps its empty string, which still counts as an argument.
                    if (key == "title") cur.Title = val;
                    else if (key == "description") cur.Template = val;
                    else if (key == "category") cur.Category = val;
                    else if (key == "type" && pendingArgs.Count > 0)
                        pendingArgs[pendingArgs.Count - 1] = val;
                    // Any key whose value opens [[ without closing ]] on the same line starts the
                    // long-string skip, whether or not the key is recognised.
                    if (val.StartsWith("[[") && !val.Contains("]]")) longStr = true;
                }
                if (cur != null) FinishArgs(cur, pendingArgs);
            }
            var result = UI;
            UI = saved;
            return result;
        }

        /// <summary>
        /// Drops "nothing" entries but keeps empty slots, then replaces cur.Args so its count
        /// matches what ReadEcaInto will read.
        /// </summary>
        private static void FinishArgs(UiDef cur, List<string> pending)
        {
            var args = new List<string>();
            foreach (string a in pending)
                if (a != "nothing") args.Add(a);
            cur.Args = args;
        }

        /// <summary>
        /// Replaces whole definitions per name rather than merging fields. A name defined in src
        /// loses everything it had in dst, including a title from TriggerStrings.txt; names found
        /// only in dst are kept.
        /// </summary>
        private static void MergeInto(Dictionary<string, Dictionary<string, UiDef>> dst,
            Dictionary<string, Dictionary<string, UiDef>> src)
        {
            foreach (string ty in TYPES)
                foreach (KeyValuePair<string, UiDef> kv in src[ty])
                    dst[ty][kv.Key] = kv.Value;
        }

        // ---- 读取全部定义；成功返回 null，失败返回错误信息 ----
        public static string LoadTriggerData()
        {
            // The order sets precedence. The TriggerData/TriggerStrings pair is the base, each lni
            // folder listed in config overrides it in listed order, and ui/extra/ overrides them
            // all. Every call rereads every source and resets LoadLog.
            LoadLog = new List<string>();
            UI = ReadCompact("ui/");
            // config lists one subfolder per non-blank line; for example, a line "base" adds the
            // prefix ui/base/. With no config, or only blank lines, lni files are read straight
            // from ui/.
            string config = LoadText("ui/config") ?? LoadText("config");
            var keys = new List<string>();
            if (config != null)
                foreach (string raw in SplitLines(config))
                {
                    string k = raw.Trim();
                    if (k.Length > 0)
                        keys.Add("ui/" + k + "/");
                }
            if (keys.Count == 0) keys.Add("ui/");

            foreach (string k in keys)
                MergeInto(UI, ReadLni(k));

            // The non-empty check only decides whether the log note is added, since merging empty
            // tables changes nothing.
            var extra = ReadLni("ui/extra/");
            bool hasExtra = false;
            foreach (KeyValuePair<string, Dictionary<string, UiDef>> kv in extra)
                if (kv.Value.Count > 0) { hasExtra = true; break; }
            if (hasExtra)
            {
                MergeInto(UI, extra);
                LoadLog.Add("(TriggerData\\extra 额外定义已合并)");
            }
            // Success is judged by the action table alone. With no action definitions the wtg
            // cannot be parsed, so an error string is returned; otherwise the result is null.
            if (UI["action"].Count == 0)
                return "TriggerData 未找到（工具目录下应有 TriggerData\\ 文件夹）";
            return null;
        }

        // ---------------- wtg 读取 ----------------
        private static object ReadArg()
        {
            // Reads one argument record: a kind, a value string, then a flag that, when 1, is
            // followed by a nested call, then a second flag that, when 1, is followed by an index
            // argument read recursively. An array index overrides a nested call, a nested call
            // overrides the plain value, and only with both flags off is a WtgArg returned.
            int kind = reader.I32();
            string value = reader.Str();
            object result = null;
            if (reader.I32() == 1)
                result = ReadEca(false, true);
            if (reader.I32() == 1)
                result = new WtgArrayArg { Value = value, Index = ReadArg() };
            if (result != null) return result;
            return new WtgArg { Kind = kind, Value = value };
        }

        private static WtgEca ReadEcaInto(int type, int childId, string name, int enable)
        {
            // Type codes 0 to 3 select the definition table; any other code falls back to action.
            string typeKey = "action";
            switch (type)
            {
                case 0: typeKey = "event"; break;
                case 1: typeKey = "condition"; break;
                case 2: typeKey = "action"; break;
                case 3: typeKey = "call"; break;
            }
            UiDef def = Get(typeKey, name);
            // An unknown name is fatal, because its argument count, and with it the position of
            // every later byte, cannot be known. Load turns the exception into file.Error.
            if (def == null)
                throw new Exception("未定义的触发器动作: type=" + typeKey + " name=" + name);
            var eca = new WtgEca();
            eca.TypeKey = typeKey;
            eca.Name = name;
            eca.Title = def.Title.Length > 0 ? def.Title : name;
            eca.Enable = enable;
            // One ReadArg per definition argument; only the count of the type strings is used
            // here, not their text.
            foreach (string argType in def.Args)
                eca.Args.Add(ReadArg());
            // Count is this node plus every node in its child lists, summed recursively; calls
            // nested in arguments are not counted. Example: an if with two then-actions and one
            // else-action gives 4.
            eca.Count = 1;
            int childCount = reader.I32();
            if (childCount > 0)
            {
                string[] labels;
                // Child-list labels come from MULTI. For names not listed there, labels stays null
                // and ReadEcas labels every list "列表".
                MULTI.TryGetValue(name, out labels);
                eca.Children = ReadEcas(childCount, true, labels);
                foreach (WtgEcaList list in eca.Children)
                    foreach (WtgEca child in list.Items)
                        eca.Count += child.Count;
            }
            return eca;
        }

        private static WtgEca ReadEca(bool isChild, bool isArg)
        {
            int type = reader.I32();
            int childId = isChild ? reader.I32() : 0;
            string name = reader.Str();
            int enable = reader.I32();
            return ReadEcaInto(type, childId, name, enable);
        }

        private static List<WtgEcaList> ReadEcas(int count, bool isChild, string[] multi)
        {
            // A count outside 0..300000 throws, so a corrupt or misaligned count cannot drive a
            // huge loop.
            if (count < 0 || count > 300000)
                throw new Exception("子动作数量异常: " + count.ToString());
            var lists = new List<WtgEcaList>();
            var byId = new Dictionary<int, WtgEcaList>();
            int maxId = -1;
            for (int i = 0; i < count; i++)
            {
                int type = reader.I32();
                int childId = isChild ? reader.I32() : 0;
                string name = reader.Str();
                int enable = reader.I32();
                WtgEca eca = ReadEcaInto(type, childId, name, enable);
                // Nested items are grouped by child id and top-level items by type code. Lists
                // appear in first-seen order. A top-level list is labelled by TypeLabel, and a
                // child list by multi[id], or "列表" when the id lies beyond multi.
                int id = isChild ? childId : type;
                WtgEcaList list;
                if (!byId.TryGetValue(id, out list))
                {
                    list = new WtgEcaList();
                    if (isChild)
                        list.Label = multi != null && id < multi.Length ? multi[id] : "列表";
                    else
                        list.Label = TypeLabel(type);
                    byId[id] = list;
                    lists.Add(list);
                }
                list.Items.Add(eca);
                if (id > maxId) maxId = id;
            }
            // Adds an empty list, after the others, for each id below the highest one seen that
            // had no items. Example: IfThenElseMultiple children with ids 0 and 2 give lists 条件
            // and 否则, followed by an empty 动作 list for id 1.
            for (int id = 0; id < maxId; id++)
            {
                if (byId.ContainsKey(id)) continue;
                var list = new WtgEcaList();
                list.Label = multi != null && id < multi.Length ? multi[id] : "列表";
                byId[id] = list;
                lists.Add(list);
            }
            return lists;
        }

        // ---------------- 文本化 ----------------
        private static string ArgStr(object a)
        {
            // A nested call renders as its title, with its own arguments in parentheses,
            // recursively. An array access renders as Value[index]. A plain value renders as is,
            // with !! prepended when Kind is -1.
            var eca = a as WtgEca;
            if (eca != null)
            {
                if (eca.Args.Count == 0) return eca.Title;
                return eca.Title + " (" + string.Join(", ", ArgsToArray(eca.Args)) + ")";
            }
            var arr = a as WtgArrayArg;
            if (arr != null)
                return arr.Value + "[" + (arr.Index == null ? "" : ArgStr(arr.Index)) + "]";
            var arg = (WtgArg)a;
            if (arg.Kind == -1) return "!!" + arg.Value;
            return arg.Value;
        }

        private static string[] ArgsToArray(List<object> args)
        {
            var r = new string[args.Count];
            for (int i = 0; i < args.Count; i++)
                r[i] = ArgStr(args[i]);
            return r;
        }

        public static string TitleOf(string type, string name)
        {
            try
            {
                // With no action definitions loaded yet, runs a full load. If the load reports an
                // error the raw name is returned, and the load is tried again on the next call.
                if (UI["action"].Count == 0 && LoadTriggerData() != null)
                    return name;
                var names = new List<string>();
                names.Add(name);
                // Builds a bare form by removing a leading YDWE, then a trailing Null, then a
                // trailing BJ. Example: YDWEFooNullBJ is also tried as Foo. A match whose title is
                // empty returns the matching name.
                string bare = name;
                if (bare.StartsWith("YDWE", StringComparison.Ordinal)) bare = bare.Substring(4);
                if (bare.EndsWith("Null", StringComparison.Ordinal)) bare = bare.Substring(0, bare.Length - 4);
                if (bare.EndsWith("BJ", StringComparison.Ordinal)) bare = bare.Substring(0, bare.Length - 2);
                if (bare != name) names.Add(bare);
                foreach (string n in names)
                {
                    UiDef u = Get(type, n);
                    if (u != null) return u.Title.Length > 0 ? u.Title : n;
                }
                // Falls back across all types in TYPES order, so a name known only as a condition
                // is still found when asked for as an action.
                foreach (string n in names)
                    foreach (string ty in TYPES)
                    {
                        UiDef u = Get(ty, n);
                        if (u != null) return u.Title.Length > 0 ? u.Title : n;
                    }
            }
            catch { }
            return name;
        }

        public static string TemplateOf(string type, string name)
        {
            try
            {
                // Unlike TitleOf, a failed load is not checked; the lookups then find nothing and
                // the result is "".
                if (UI["action"].Count == 0)
                    LoadTriggerData();
                var names = new List<string>();
                names.Add(name);
                string bare = name;
                if (bare.StartsWith("YDWE", StringComparison.Ordinal)) bare = bare.Substring(4);
                if (bare.EndsWith("Null", StringComparison.Ordinal)) bare = bare.Substring(0, bare.Length - 4);
                if (bare.EndsWith("BJ", StringComparison.Ordinal)) bare = bare.Substring(0, bare.Length - 2);
                if (bare != name) names.Add(bare);
                foreach (string n in names)
                {
                    UiDef u = Get(type, n);
                    // Only definitions with a non-empty template count as a match. The bare name,
                    // or another type, can therefore supply a template when the exact definition
                    // has none.
                    if (u != null && u.Template.Length > 0) return u.Template;
                }
                foreach (string n in names)
                    foreach (string ty in TYPES)
                    {
                        UiDef u = Get(ty, n);
                        if (u != null && u.Template.Length > 0) return u.Template;
                    }
            }
            catch { }
            return "";
        }

        public static string EcaText(WtgEca e)
        {
            var sb = new StringBuilder();
            // Builds one display line: a [禁用] prefix for disabled nodes, the title, and the
            // ArgStr-rendered arguments in parentheses. Child lists are not included.
            if (e.Enable == 0) sb.Append("[禁用] ");
            sb.Append(e.Title);
            if (e.Args.Count > 0)
            {
                sb.Append(" (");
                for (int i = 0; i < e.Args.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(ArgStr(e.Args[i]));
                }
                sb.Append(')');
            }
            return sb.ToString();
        }

        private static void Flat(StringBuilder sb, WtgEca e, int depth, WtgTrigger t)
        {
            // Writes one line indented four spaces per depth level. It then scans the node's plain
            // arguments and nested calls for gg_trg_ names into t.Callees, before recursing one
            // level deeper into the children.
            sb.Append(new string(' ', depth * 4)).Append("- ").Append(EcaText(e)).Append('\n');
            foreach (object o in e.Args)
            {
                var arg = o as WtgArg;
                if (arg != null) ScanCallees(arg.Value, t);
                var eca = o as WtgEca;
                if (eca != null) CollectCallee(eca, t);
            }
            foreach (WtgEcaList list in e.Children)
                foreach (WtgEca child in list.Items)
                    Flat(sb, child, depth + 1, t);
        }

        /// <summary>
        /// The same scan as Flat but without output. It covers calls nested in arguments, which get
        /// no line of their own, reaching their arguments and children recursively.
        /// </summary>
        private static void CollectCallee(WtgEca e, WtgTrigger t)
        {
            foreach (object o in e.Args)
            {
                var arg = o as WtgArg;
                if (arg != null) ScanCallees(arg.Value, t);
                var eca = o as WtgEca;
                if (eca != null) CollectCallee(eca, t);
            }
            foreach (WtgEcaList list in e.Children)
                foreach (WtgEca child in list.Items)
                    CollectCallee(child, t);
        }

        // 找出参数文本里引用的 gg_trg_ 触发器变量
        private static void ScanCallees(string v, WtgTrigger t)
        {
            // Adds every gg_trg_ name in v to t.Callees once, in first-seen order. A name runs
            // while characters are letters, digits or underscores, and non-Latin letters count.
            // Example: "gg_trg_Foo_1 or gg_trg_Foo_1" adds gg_trg_Foo_1 once. A bare gg_trg_ is
            // ignored, and scanning resumes at the end of each match.
            int from = 0;
            while (true)
            {
                int start = v.IndexOf("gg_trg_", from, StringComparison.Ordinal);
                if (start < 0) break;
                int end = start + 7;
                while (end < v.Length && (char.IsLetterOrDigit(v[end]) || v[end] == '_')) end++;
                if (end > start + 7)
                {
                    string name = v.Substring(start, end - start);
                    if (!t.Callees.Contains(name)) t.Callees.Add(name);
                }
                from = end;
            }
        }

        // ---------------- 调用关系 ----------------
        private static void ExtractCalls(WtgTrigger t)
        {
            // Only top-level lists labelled 动作 are walked. Each starts with no gates and an empty
            // local-variable state.
            foreach (WtgEcaList list in t.Roots)
            {
                if (list.Label != "动作") continue;
                var state = new Dictionary<string, string>(StringComparer.Ordinal);
                // 顶层动作当作一个子列表交给 WalkCall 的通用循环，局部变量赋值按顺序登记
                WalkCall(new WtgEca { Children = { list } }, t, new List<WtgGate>(), state, 0);
            }
        }

        // state：局部变量名 -> "=字面值" / "@来源变量" / "?"（未知）
        private static void WalkCall(WtgEca e, WtgTrigger t, List<WtgGate> gates,
            Dictionary<string, string> state, int depth)
        {
            // Nesting deeper than 60 ends the walk, so nodes below that depth give no call sites.
            if (depth > 60) return;
            // A FN_RUN node becomes a call site. Among its plain arguments, the first that
            // mentions notcondition/无视条件 or hascondition/检查条件 sets Flag. The first that contains
            // gg_trg_ gives CalleeVar through FirstVar.
            if (e.Name == FN_RUN)
            {
                var site = new WtgCallSite();
                foreach (object o in e.Args)
                {
                    var arg = o as WtgArg;
                    if (arg == null) continue;
                    if (site.Flag.Length == 0)
                    {
                        bool ignore = arg.Value.IndexOf("notcondition", StringComparison.Ordinal) >= 0 ||
                            arg.Value.IndexOf("无视条件", StringComparison.Ordinal) >= 0;
                        bool check = arg.Value.IndexOf("hascondition", StringComparison.Ordinal) >= 0 ||
                            arg.Value.IndexOf("检查条件", StringComparison.Ordinal) >= 0;
                        if (ignore) site.Flag = "无视条件";
                        else if (check) site.Flag = "检查条件";
                    }
                    if (site.CalleeVar.Length == 0 && arg.Value.IndexOf("gg_trg_", StringComparison.Ordinal) >= 0)
                        site.CalleeVar = FirstVar(arg.Value);
                }
                // Parameters come from FN_SETLOCAL items with at least three arguments in the
                // run's child lists: argument 1 is the name and argument 2 the value. Example: a
                // value read through FN_GETLOCAL of x gives Kind 1 with Text x. Entries whose name
                // renders empty are dropped.
                foreach (WtgEcaList list in e.Children)
                    foreach (WtgEca item in list.Items)
                    {
                        if (item.Name != FN_SETLOCAL || item.Args.Count < 3) continue;
                        var pass = new WtgParamPass();
                        pass.Name = ArgStr(item.Args[1]).Trim();
                        object value = item.Args[2];
                        var valueEca = value as WtgEca;
                        if (valueEca != null)
                        {
                            if (valueEca.Name == FN_GETLOCAL && valueEca.Args.Count > 0)
                            {
                                pass.Kind = 1;
                                pass.Text = ArgStr(valueEca.Args[0]).Trim();
                            }
                            else
                            {
                                pass.Kind = 2;
                                pass.Text = ArgStr(value);
                            }
                        }
                        else
                        {
                            pass.Kind = 0;
                            pass.Text = ArgStr(value);
                        }
                        if (pass.Name.Length > 0) site.Params.Add(pass);
                    }
                // An inherited gate is attached unless state shows its variable holding a literal
                // (a value starting with "="). Gates on unknown, forwarded or never-assigned
                // variables stay on the site.
                foreach (WtgGate g in gates)
                {
                    string known;
                    if (!state.TryGetValue(g.Param, out known) || !known.StartsWith("=", StringComparison.Ordinal))
                        site.Gates.Add(g);
                }
                // Sites without a gg_trg_ callee are discarded.
                if (site.CalleeVar.Length > 0) t.CallSites.Add(site);
            }

            // Calls nested in arguments are walked with no gates and a copy of state, so nothing
            // they record reaches this node's state.
            foreach (object o in e.Args)
            {
                var eca = o as WtgEca;
                if (eca != null)
                    WalkCall(eca, t, new List<WtgGate>(), new Dictionary<string, string>(state), depth + 1);
            }

            // Gates found in the condition list apply only to the then-branch; the else-branch
            // keeps just the inherited gates. The return skips the generic loop, which would
            // otherwise walk the condition list as actions and give every branch the same gates.
            if (e.Name == FN_IF)
            {
                var thenGates = new List<WtgGate>(gates);
                foreach (WtgEcaList list in e.Children)
                    if (list.Label == "条件") CollectGates(list.Items, thenGates);
                foreach (WtgEcaList list in e.Children)
                {
                    if (list.Label == "条件") continue;
                    bool isElse = list.Label == "否则";
                    // Each branch goes through the generic loop below as its own child list: it gets
                    // its own copy of the state and records assignments in order, which are not seen
                    // in the other branch or after the if.
                    WalkCall(new WtgEca { Children = { list } }, t, isElse ? gates : thenGates, state, depth + 1);
                }
                return;
            }

            // Each child list gets its own copy of state. An assignment updates that copy before
            // its item is walked, so later items in the same list see it, while sibling lists and
            // the caller do not. Example: setting x to "a" and then running a trigger in the same
            // list gives the run x -> "=a".
            foreach (WtgEcaList list in e.Children)
            {
                var local = new Dictionary<string, string>(state);
                foreach (WtgEca item in list.Items)
                {
                    if (item.Name == FN_SETLOCAL && item.Args.Count >= 3)
                    {
                        string name = ArgStr(item.Args[1]).Trim();
                        object value = item.Args[2];
                        var valueEca = value as WtgEca;
                        if (valueEca == null)
                            local[name] = "=" + ArgStr(value);
                        else if (valueEca.Name == FN_GETLOCAL && valueEca.Args.Count > 0)
                            local[name] = "@" + ArgStr(valueEca.Args[0]).Trim();
                        else
                            local[name] = "?";
                    }
                    else if (item.Name == FN_SETARRAY && item.Args.Count >= 3)
                    {
                        // An array assignment makes the variable's value unknown.
                        local[ArgStr(item.Args[1]).Trim()] = "?";
                    }
                    WalkCall(item, t, gates, local, depth + 1);
                }
            }
        }

        /// <summary>
        /// Returns the first gg_trg_ name in v, using the same character rule as ScanCallees, or ""
        /// when none is found. A bare gg_trg_ is returned as is.
        /// </summary>
        private static string FirstVar(string v)
        {
            int start = v.IndexOf("gg_trg_", StringComparison.Ordinal);
            if (start < 0) return "";
            int end = start + 7;
            while (end < v.Length && (char.IsLetterOrDigit(v[end]) || v[end] == '_')) end++;
            return v.Substring(start, end - start);
        }

        // 条件里「局部变量 == 字面值」的限制：同一变量只出现在一个条件组里时才记为门槛
        private static void CollectGates(List<WtgEca> conds, List<WtgGate> outGates)
        {
            // byName maps variable -> group id -> literals. Each enabled top-level condition is
            // one group, and And/Or children fold into their parent's group. A variable yields a
            // gate only when it occurs in exactly one group holding 1 to 8 literals. Example: Or(x
            // == "a", x == "b") gives x in {a, b}, but if x is also tested in a second condition
            // there is no gate.
            var byName = new Dictionary<string, Dictionary<int, HashSet<string>>>(StringComparer.Ordinal);
            int gid = 0;
            foreach (WtgEca c in conds)
            {
                // Disabled conditions get no group id, so they neither add gates nor block them.
                if (c.Enable == 0) continue;
                CollectCondGroup(c, gid, byName);
                gid++;
            }
            foreach (KeyValuePair<string, Dictionary<int, HashSet<string>>> kv in byName)
            {
                if (kv.Value.Count != 1) continue;
                foreach (KeyValuePair<int, HashSet<string>> grp in kv.Value)
                {
                    if (grp.Value.Count == 0 || grp.Value.Count > 8) continue;
                    var gate = new WtgGate();
                    gate.Param = kv.Key;
                    foreach (string lit in grp.Value) gate.Allowed.Add(lit);
                    outGates.Add(gate);
                }
            }
        }

        private static void CollectCondGroup(WtgEca c, int gid,
            Dictionary<string, Dictionary<int, HashSet<string>>> byName)
        {
            // And and Or are treated alike: every condition in their 条件 lists joins the same
            // group, recursively.
            if (c.Name == FN_OR || c.Name == FN_AND)
            {
                foreach (WtgEcaList list in c.Children)
                {
                    if (list.Label != "条件") continue;
                    foreach (WtgEca item in list.Items)
                        CollectCondGroup(item, gid, byName);
                }
                return;
            }
            string param, lit;
            if (!TrySimpleGate(c, out param, out lit)) return;
            if (param == null || lit == null) return;
            Dictionary<int, HashSet<string>> groups;
            if (!byName.TryGetValue(param, out groups))
            {
                groups = new Dictionary<int, HashSet<string>>();
                byName[param] = groups;
            }
            HashSet<string> lits;
            if (!groups.TryGetValue(gid, out lits))
            {
                lits = new HashSet<string>(StringComparer.Ordinal);
                groups[gid] = lits;
            }
            lits.Add(lit);
        }

        private static bool TrySimpleGate(WtgEca c, out string param, out string lit)
        {
            param = null;
            lit = null;
            // Accepts only comparisons whose title contains the string, ability, integer,
            // unit-type or boolean keyword. The first FN_GETLOCAL argument names the variable, the
            // last plain value starting with Operator is the operator, and the first other plain
            // value of 1 to 24 characters is the literal. The operator must contain Equal but not
            // NotEqual.
            string title = c.Title;
            if (title.IndexOf("字符串", StringComparison.Ordinal) < 0 &&
                title.IndexOf("技能", StringComparison.Ordinal) < 0 &&
                title.IndexOf("整数", StringComparison.Ordinal) < 0 &&
                title.IndexOf("单位类型", StringComparison.Ordinal) < 0 &&
                title.IndexOf("布尔", StringComparison.Ordinal) < 0)
                return false;
            string op = "";
            foreach (object o in c.Args)
            {
                var eca = o as WtgEca;
                if (eca != null)
                {
                    if (param == null && eca.Name == FN_GETLOCAL && eca.Args.Count > 0)
                        param = ArgStr(eca.Args[0]).Trim();
                    continue;
                }
                var arg = o as WtgArg;
                if (arg == null) continue;
                if (arg.Value.StartsWith("Operator", StringComparison.Ordinal))
                    op = arg.Value;
                else if (lit == null && arg.Value.Length > 0 && arg.Value.Length <= 24)
                    lit = arg.Value;
            }
            if (param == null || param.Length == 0 || lit == null || lit.Length == 0) return false;
            if (op.IndexOf("Equal", StringComparison.Ordinal) < 0) return false;
            if (op.IndexOf("NotEqual", StringComparison.Ordinal) >= 0) return false;
            return true;
        }

        // ---------------- 入口 ----------------
        public static WtgFile Load(string wtgPath)
        {
            // The returned file always carries Path, and Ok is set only after every trigger is
            // parsed. Any exception, including reader overruns and unknown functions, puts its
            // message in Error while keeping the triggers already added.
            var file = new WtgFile();
            file.Path = wtgPath;
            try
            {
                string err = LoadTriggerData();
                if (err != null) { file.Error = err; return file; }

                byte[] bytes = File.ReadAllBytes(wtgPath);
                // A fresh Reader over the whole file. Every later read, including those in
                // ReadEcas and ReadArg, advances this shared cursor.
                reader = new Reader();
                reader.B = bytes;
                reader.I = 0;
                string magic = reader.C4();
                int version = reader.I32();
                // The header must be the 4-byte tag WTG! followed by version 7; anything else is
                // reported without reading further.
                if (magic != "WTG!" || version != 7)
                {
                    file.Error = "不是有效的触发器文件（magic=" + magic + " version=" + version.ToString() + "）";
                    return file;
                }

                // Each category record is an id, a name and one more int, which is skipped. In
                // catNames, a later duplicate id overwrites an earlier one.
                int catCount = reader.I32();
                for (int i = 0; i < catCount; i++)
                {
                    var cat = new WtgCategory();
                    cat.Id = reader.I32();
                    cat.Name = reader.Str();
                    reader.I32();
                    file.Categories.Add(cat);
                }
                var catNames = new Dictionary<int, string>();
                foreach (WtgCategory cat in file.Categories)
                    catNames[cat.Id] = cat.Name;

                // The int before the variable count must equal 2, or the section is reported as
                // malformed. Variable records, three strings and four ints in the order read, are
                // skipped and only their count is kept.
                if (reader.I32() != 2) { file.Error = "变量区格式异常"; return file; }
                int varCount = reader.I32();
                for (int i = 0; i < varCount; i++)
                {
                    reader.Str();
                    reader.Str();
                    reader.I32();
                    reader.I32();
                    reader.I32();
                    reader.I32();
                    reader.Str();
                }
                file.VarCount = varCount;

                int trgCount = reader.I32();
                for (int i = 0; i < trgCount; i++)
                {
                    var t = new WtgTrigger();
                    // Index is 1-based in file order. An unknown category id becomes "?" plus the
                    // id, for example "?5".
                    t.Index = i + 1;
                    t.Name = reader.Str();
                    t.Des = reader.Str();
                    t.Type = reader.I32();
                    t.Enable = reader.I32();
                    t.Wct = reader.I32();
                    t.Close = reader.I32();
                    t.Run = reader.I32();
                    t.CategoryId = reader.I32();
                    string catName;
                    if (!catNames.TryGetValue(t.CategoryId, out catName))
                        catName = "?" + t.CategoryId.ToString();
                    t.Category = catName;
                    // A trigger with zero ECAs keeps empty Roots. Top-level items are grouped by
                    // type code, so there is one list per type present.
                    int ecaCount = reader.I32();
                    if (ecaCount > 0)
                        t.Roots = ReadEcas(ecaCount, false, new[] { "事件", "条件", "动作" });
                    foreach (WtgEcaList list in t.Roots)
                        foreach (WtgEca e in list.Items)
                            t.EcaCount += e.Count;

                    // Writes a label line per non-empty list, then its items from depth 1, drops
                    // blank lines and trims trailing spaces. Flat also fills t.Callees as a side
                    // effect.
                    var sb = new StringBuilder();
                    foreach (WtgEcaList list in t.Roots)
                    {
                        if (list.Items.Count == 0) continue;
                        sb.Append(list.Label).Append(":\n");
                        foreach (WtgEca e in list.Items)
                            Flat(sb, e, 1, t);
                    }
                    foreach (string line in sb.ToString().Split('\n'))
                        if (line.Trim().Length > 0) t.Lines.Add(line.TrimEnd());

                    // Joins the titles of top-level events with " ; "; events nested inside
                    // actions are not included.
                    var events = new StringBuilder();
                    foreach (WtgEcaList list in t.Roots)
                    {
                        if (list.Label != "事件") continue;
                        foreach (WtgEca e in list.Items)
                        {
                            if (events.Length > 0) events.Append(" ; ");
                            events.Append(e.Title);
                        }
                    }
                    t.EventSummary = events.ToString();
                    t.SearchKey = t.Category + " " + t.Name + " " + t.Des + " " +
                        string.Join("\n", t.Lines.ToArray());
                    ExtractCalls(t);
                    file.Triggers.Add(t);
                }

                // CalledBy counts, per trigger variable, how many triggers reference it. Callees
                // holds each name once per trigger, so repeats within one trigger count once.
                foreach (WtgTrigger t in file.Triggers)
                    foreach (string callee in t.Callees)
                    {
                        int n;
                        file.CalledBy.TryGetValue(callee, out n);
                        file.CalledBy[callee] = n + 1;
                    }
                file.Ok = true;
                return file;
            }
            catch (Exception ex)
            {
                file.Error = ex.Message;
                return file;
            }
        }

        // 从 J 文件所在目录起向上最多 4 层找 war3map.wtg（也看 map\ 子目录）
        public static string FindWtg(string jPath)
        {
            try
            {
                // Checks the J file's directory and up to three parents, each directly and in a
                // map subfolder, and returns the first hit. Example: for x\a\b\c\f.j it tries c,
                // b, a and x, and stops early at a root with no parent.
                string dir = Path.GetDirectoryName(Path.GetFullPath(jPath));
                for (int i = 0; i < 4 && dir != null; i++, dir = Path.GetDirectoryName(dir))
                {
                    string f = Path.Combine(dir, "war3map.wtg");
                    if (File.Exists(f)) return f;
                    string g = Path.Combine(dir, "map", "war3map.wtg");
                    if (File.Exists(g)) return g;
                }
            }
            catch { }
            return null;
        }

        // ---------------- 二进制读取器 ----------------
        private class Reader
        {
            public byte[] B = new byte[0];
            public int I;

            /// <summary>
            /// Reads a little-endian 32-bit int; for example, bytes 02 00 00 00 give 2. With fewer
            /// than four bytes left it throws with the current offset, which Load reports.
            /// </summary>
            public int I32()
            {
                if (I + 4 > B.Length)
                    throw new Exception("读取越界 @" + I.ToString());
                int v = B[I] | B[I + 1] << 8 | B[I + 2] << 16 | B[I + 3] << 24;
                I += 4;
                return v;
            }

            /// <summary>
            /// Reads UTF-8 up to the next zero byte and moves past it, so an empty string is just
            /// that zero byte. It throws when no terminator appears before the end of the data.
            /// </summary>
            public string Str()
            {
                int end = I;
                while (end < B.Length && B[end] != 0) end++;
                if (end >= B.Length)
                    throw new Exception("字符串未终止 @" + I.ToString());
                string s = Encoding.UTF8.GetString(B, I, end - I);
                I = end + 1;
                return s;
            }

            public string C4()
            {
                if (I + 4 > B.Length)
                    throw new Exception("读取越界 @" + I.ToString());
                // Decodes four raw bytes as ASCII for the file tag; bytes above 0x7F decode as
                // '?'.
                string s = Encoding.ASCII.GetString(B, I, 4);
                I += 4;
                return s;
            }
        }
    }

    // ---------------- wtg 数据模型 ----------------
    class WtgFile
    {
        /// <summary>
        /// On failure Ok stays false and Error holds the message; Error stays empty on success.
        /// </summary>
        public string Path = "", Error = "";
        public bool Ok;
        public int VarCount;
        public List<WtgCategory> Categories = new List<WtgCategory>();
        public List<WtgTrigger> Triggers = new List<WtgTrigger>();
        /// <summary>
        /// Maps each trigger variable name to the number of triggers that reference it. It is
        /// filled only after all triggers are read.
        /// </summary>
        public Dictionary<string, int> CalledBy = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    class WtgCategory
    {
        public int Id;
        public string Name = "";
    }

    class WtgTrigger
    {
        /// <summary>
        /// EcaCount is the sum of the top-level items' Count, so it includes nested child lists but
        /// not calls inside arguments. Type through CategoryId are stored as read, in file order
        /// after the description.
        /// </summary>
        public int Index, Type, Enable, Wct, Close, Run, CategoryId, EcaCount;
        public string Name = "", Des = "", Category = "", EventSummary = "", SearchKey = "";
        public List<WtgEcaList> Roots = new List<WtgEcaList>();
        public List<string> Lines = new List<string>();
        /// <summary>
        /// Callees holds unique gg_trg_ names, in first-seen order, from the trigger's plain and
        /// call arguments; CallSites holds the runs found by WalkCall.
        /// </summary>
        public List<string> Callees = new List<string>();
        public List<WtgCallSite> CallSites = new List<WtgCallSite>();
    }

    // 一条事件 / 条件 / 动作 / 调用
    class WtgEca
    {
        /// <summary>
        /// TypeKey names the definition table used for this node, and Title is the definition's
        /// title or Name when it has none.
        /// </summary>
        public string TypeKey = "", Name = "", Title = "";
        /// <summary>
        /// Enable 0 marks a disabled node, which EcaText prefixes and CollectGates skips.
        /// </summary>
        public int Enable, Count;
        public List<object> Args = new List<object>();      // WtgArg / WtgArrayArg / WtgEca
        public List<WtgEcaList> Children = new List<WtgEcaList>();
    }

    class WtgEcaList
    {
        /// <summary>
        /// Top-level lists carry 事件, 条件 or 动作, and child lists carry a MULTI label or 列表. WalkCall
        /// and CollectCondGroup branch on these exact strings.
        /// </summary>
        public string Label = "";
        public List<WtgEca> Items = new List<WtgEca>();
    }

    class WtgArg
    {
        /// <summary>
        /// Kind is kept as read; only ArgStr gives it meaning, and only for -1.
        /// </summary>
        public int Kind;
        public string Value = "";
    }

    class WtgArrayArg
    {
        public string Value = "";
        /// <summary>
        /// Holds whatever ReadArg returned for the index: a WtgArg, a nested WtgEca or another
        /// WtgArrayArg.
        /// </summary>
        public object Index;
    }

    // 「运行触发器」的一处调用：被调者、传参与门槛
    class WtgCallSite
    {
        /// <summary>
        /// CalleeVar is the first gg_trg_ name in the run's arguments, and Flag is 无视条件, 检查条件 or
        /// empty.
        /// </summary>
        public string CalleeVar = "", Flag = "";
        public List<WtgParamPass> Params = new List<WtgParamPass>();
        /// <summary>
        /// Holds inherited equality gates still in force at the run, meaning their variable is not
        /// known to hold a literal there.
        /// </summary>
        public List<WtgGate> Gates = new List<WtgGate>();
    }

    // Kind：0=字面值 1=转传局部变量 2=表达式
    class WtgParamPass
    {
        /// <summary>
        /// Name is the local variable being set. Text is the literal, the forwarded variable's
        /// name, or the rendered expression, according to Kind.
        /// </summary>
        public string Name = "", Text = "";
        public int Kind;
    }

    class WtgGate
    {
        public string Param = "";
        /// <summary>
        /// Holds the 1 to 8 distinct literals, as rendered text, that the variable was tested equal
        /// to.
        /// </summary>
        public List<string> Allowed = new List<string>();
    }
}
