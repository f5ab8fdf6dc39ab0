/*
 * Scans the lines of a JASS script for triggers created with CreateTrigger, and for the event,
 * condition and action calls made on them. The header and endfunction patterns split the lines
 * into functions. FuncOfLine and AllFuncs turn that split into per-line maps, which Extract uses
 * to find each CreateTrigger line's enclosing function and to read forward only within it. The
 * results are JTrigger records whose condition and action function names FnameOf parses from the
 * stored lines on each read. FuncIndex and Body then let a caller fetch those functions' bodies by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    /// <summary>
    /// 从 .j 脚本里按 CreateTrigger 找出触发器，并收集其事件 / 条件 / 动作行。
    /// </summary>
    internal static class JFromCreate
    {
        static readonly Regex ReFunc = new Regex("^\\s*function\\s+([A-Za-z_]\\w*)\\s+takes\\b", RegexOptions.Compiled);
        static readonly Regex ReEnd = new Regex("^\\s*endfunction\\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Matches "local trigger t = CreateTrigger()", "set t = CreateTrigger()" and a bare "t =
        /// CreateTrigger()"; group 1 is the variable name.
        /// </summary>
        static readonly Regex ReCt = new Regex("^\\s*(?:local\\s+trigger\\s+|set\\s+)?([A-Za-z_]\\w*)\\s*=\\s*CreateTrigger\\s*\\(\\s*\\)", RegexOptions.Compiled);
        /// <summary>
        /// Matches the callback argument, e.g. "function Trig_A_Actions)" yields "Trig_A_Actions".
        /// </summary>
        static readonly Regex ReFnName = new Regex("function\\s+([A-Za-z_]\\w*)\\s*\\)", RegexOptions.Compiled);
        static readonly Regex ReArgFn = new Regex("^\\s*call\\s+(TriggerRegister\\w*|TriggerAddCondition|TriggerAddAction)\\b", RegexOptions.Compiled);

        /// <summary>取 "function Xxx)" 里的函数名</summary>
        public static string FnameOf(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var m = ReFnName.Match(s);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>函数名 → 函数；同名只留第一个</summary>
        public static Dictionary<string, JFunc> FuncIndex(string[] lines)
        {
            var index = new Dictionary<string, JFunc>(StringComparer.Ordinal);
            JFunc cur = null;
            for (int i = 0; i < lines.Length; i++)
            {
                if (ReEnd.IsMatch(lines[i]))
                {
                    if (cur != null) { cur.End = i; cur = null; }
                    continue;
                }
                var m = ReFunc.Match(lines[i]);
                if (m.Success)
                {
                    cur = new JFunc { Name = m.Groups[1].Value, Start = i + 1 };
                    // A function with no endfunction keeps End at 0 here. A later duplicate still
                    // becomes cur and gathers its body, but is never stored.
                    if (!index.ContainsKey(cur.Name)) index[cur.Name] = cur;
                }
                else if (cur != null) cur.Body.Add(lines[i]);
            }
            return index;
        }

        /// <summary>按出现顺序列出全部函数；末尾没有 endfunction 的也算</summary>
        public static List<JFunc> AllFuncs(string[] lines)
        {
            var list = new List<JFunc>();
            JFunc cur = null;
            for (int i = 0; i < lines.Length; i++)
            {
                if (ReEnd.IsMatch(lines[i]))
                {
                    // A new header while a function is open replaces cur, so the open one is not
                    // listed; only endfunction or the end of input adds a function.
                    if (cur != null) { cur.End = i; list.Add(cur); cur = null; }
                    continue;
                }
                var m = ReFunc.Match(lines[i]);
                if (m.Success) cur = new JFunc { Name = m.Groups[1].Value, Start = i + 1 };
                else if (cur != null) cur.Body.Add(lines[i]);
            }
            // An unterminated last function gets End = lines.Length, so Extract's range loop
            // covers it to the end.
            if (cur != null) { cur.End = lines.Length; list.Add(cur); }
            return list;
        }

        /// <summary>每行所在函数的头行号（不在函数内为 -1）</summary>
        static int[] FuncOfLine(string[] lines)
        {
            var owner = new int[lines.Length];
            int head = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                // owner is recorded before head changes, so a header line belongs to the code
                // before it (usually -1) while endfunction still belongs to its function;
                // Extract's scan therefore includes endfunction and stops after it.
                owner[i] = head;
                if (ReFunc.IsMatch(lines[i])) head = i;
                if (ReEnd.IsMatch(lines[i])) head = -1;
            }
            return owner;
        }

        public static List<JTrigger> Extract(string[] lines)
        {
            int[] owner = FuncOfLine(lines);
            var nameAt = new string[lines.Length];
            foreach (var f in AllFuncs(lines))
                for (int i = f.Start; i < f.End && i < lines.Length; i++) nameAt[i] = f.Name;

            var result = new List<JTrigger>();
            for (int i = 0; i < lines.Length; i++)
            {
                var m = ReCt.Match(lines[i]);
                if (!m.Success) continue;
                string varName = m.Groups[1].Value;
                int head = owner[i];
                string inFunc = head >= 0 ? nameAt[head] : "";
                // Header lines fall outside every Start..End range, so when nameAt has no name for
                // head, the name is read from the header itself.
                if (string.IsNullOrEmpty(inFunc) && head >= 0)
                {
                    var fm = ReFunc.Match(lines[head]);
                    if (fm.Success) inFunc = fm.Groups[1].Value;
                }
                var t = new JTrigger { Idx = result.Count, Line = i + 1, Var = varName, InFunc = inFunc };
                // 同一函数内往下扫，遇到同一变量再次 CreateTrigger 即停
                string reAgain = "^\\s*(?:set\\s+)?" + Regex.Escape(varName) + "\\s*=\\s*CreateTrigger";
                // The scan continues while the owner matches; e.g. with the header at index 9 and
                // CreateTrigger at 10, j walks the lines owned by 9 through the endfunction line.
                for (int j = i + 1; j < lines.Length && owner[j] == head; j++)
                {
                    string line = lines[j];
                    if (Regex.IsMatch(line, reAgain)) break;
                    string trimmed = line.TrimStart();
                    if (!trimmed.StartsWith("call ")) continue;
                    var cm = ReArgFn.Match(line);
                    // The variable must appear as a whole word followed by a comma, as a first
                    // argument does: "call TriggerAddAction( gg_trg_A, function F )" counts for
                    // gg_trg_A but not for gg_trg_AB.
                    if (!cm.Success || !Regex.IsMatch(line, "\\b" + Regex.Escape(varName) + "\\s*,")) continue;
                    string fn = cm.Groups[1].Value;
                    // Every register call is kept, while a later condition or action line
                    // overwrites an earlier one.
                    if (fn.StartsWith("TriggerRegister")) t.Events.Add(trimmed.Trim());
                    else if (fn == "TriggerAddCondition") t.CondLine = trimmed.Trim();
                    else if (fn == "TriggerAddAction") t.ActionLine = trimmed.Trim();
                }
                result.Add(t);
            }
            return result;
        }

        /// <summary>去掉 YDWE 前缀与 Null 后缀，便于比较调用名</summary>
        public static string NormCall(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string s = name;
            // Each affix is removed once, e.g. "YDWEFooNull" becomes "Foo" and "YDWENull" becomes
            // "".
            if (s.StartsWith("YDWE")) s = s.Substring(4);
            if (s.EndsWith("Null")) s = s.Substring(0, s.Length - 4);
            return s;
        }

        public static List<string> Body(Dictionary<string, JFunc> funcs, string name)
        {
            JFunc f;
            // Returns the function's own Body list, so changes to it show in the index; an unknown
            // or empty name gives a new empty list.
            if (!string.IsNullOrEmpty(name) && funcs.TryGetValue(name, out f)) return f.Body;
            return new List<string>();
        }
    }

    /// <summary>一个由 CreateTrigger 找出的触发器；条件 / 动作函数名取自对应行里的 "function Xxx)"</summary>
    internal class JTrigger
    {
        /// <summary>
        /// Idx is the order among extracted triggers; Line is the 1-based line of the
        /// CreateTrigger.
        /// </summary>
        public int Idx, Line;
        public string Var = "", InFunc = "", CondLine = "", ActionLine = "";
        public List<string> Events = new List<string>();
        /// <summary>
        /// Recomputed on each read; empty when CondLine is empty or has no "function Xxx)".
        /// </summary>
        public string CondFunc { get { return JFromCreate.FnameOf(CondLine); } }
        public string ActionFunc { get { return JFromCreate.FnameOf(ActionLine); } }
    }

    /// <summary>
    /// Start is the 0-based index of the first body line and End the index of its endfunction line
    /// (lines.Length for an unterminated function in AllFuncs); Body holds the lines between,
    /// without header or endfunction.
    /// </summary>
    internal class JFunc
    {
        public string Name = "";
        public int Start, End;
        public List<string> Body = new List<string>();
    }
}
