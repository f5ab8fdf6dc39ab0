/*
 * Turns JASS trigger script text into readable Chinese summaries of each trigger's events,
 * conditions and actions. Detect scans script lines for the hashtable name, the page variable and
 * the step key. It returns these in a JCtx but does not store that context; the rendering code
 * reads only the static Ctx. Expr is the entry for any expression: it rewrites hex fourCC literals
 * into quoted form, then tags known ability codes with names, then replaces each function call
 * through RenderCall, which calls Expr again on arguments. Events, Conditions and Actions each
 * render one part of a JTrigger, and Trigger joins them under headings. Title and AbilityIdsOf
 * pull letter-led four-character codes out of the condition for headings and grouping.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    /// <summary>
    /// All state here is static, so Ctx and Src carry over from one call to the next and from one
    /// trigger to the next.
    /// </summary>
    static class Render
    {
        /// <summary>
        /// Read by RenderCall, IsStepKey and Actions to recognise hashtable locals. Assigning it is
        /// the only way a detected context takes effect.
        /// </summary>
        public static JCtx Ctx = new JCtx();
        /// <summary>
        /// Holds the last non-null source given to Expr. RenderCall has no source parameter, so it
        /// uses this field to render nested arguments.
        /// </summary>
        public static JSource Src;

        // 事件名 → 人话（静态部分；动态部分交给 WTG 事件库）
        static readonly Dictionary<string, string> EventNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "EVENT_PLAYER_UNIT_SPELL_EFFECT", "任意单位·施放技能效果" },
            { "EVENT_PLAYER_UNIT_SPELL_CAST", "任意单位·开始施法" },
            { "EVENT_PLAYER_UNIT_SPELL_FINISH", "任意单位·施法完成" },
            { "EVENT_PLAYER_UNIT_SPELL_CHANNEL", "任意单位·施法引导" },
            { "EVENT_PLAYER_UNIT_SPELL_ENDCAST", "任意单位·停止施法" },
            { "EVENT_PLAYER_UNIT_DEATH", "任意单位·死亡" },
            { "EVENT_PLAYER_UNIT_SUMMON", "任意单位·召唤" },
            { "EVENT_PLAYER_UNIT_PICKUP_ITEM", "任意单位·拾取物品" },
            { "EVENT_PLAYER_UNIT_DROP_ITEM", "任意单位·丢弃物品" },
            { "EVENT_PLAYER_UNIT_USE_ITEM", "任意单位·使用物品" },
            { "EVENT_PLAYER_UNIT_SELL_ITEM", "任意单位·出售物品" },
            { "EVENT_PLAYER_UNIT_SELL", "任意单位·卖出单位" },
            { "EVENT_PLAYER_UNIT_ATTACKED", "任意单位·被攻击" },
            { "EVENT_PLAYER_UNIT_CHANGE_OWNER", "任意单位·改变所有者" },
            { "EVENT_PLAYER_UNIT_ISSUED_TARGET_ORDER", "任意单位·被下达目标命令" },
            { "EVENT_PLAYER_UNIT_ISSUED_POINT_ORDER", "任意单位·被下达点命令" },
            { "EVENT_PLAYER_UNIT_PAWN_ITEM", "任意单位·当铺物品" },
            { "EVENT_PLAYER_UNIT_RESEARCH_FINISH", "任意玩家·研究完成" },
            { "EVENT_PLAYER_HERO_SKILL", "任意玩家·英雄学习技能" },
            { "EVENT_PLAYER_HERO_LEVEL", "任意玩家·英雄升级" },
            { "EVENT_UNIT_SPELL_EFFECT", "指定单位·施放技能效果" },
            { "EVENT_UNIT_SPELL_CAST", "指定单位·开始施法" },
            { "EVENT_UNIT_SPELL_FINISH", "指定单位·施法完成" },
            { "EVENT_UNIT_SPELL_ENDCAST", "指定单位·停止施法" },
            { "EVENT_UNIT_DEATH", "指定单位·死亡" },
            { "EVENT_UNIT_DAMAGED", "指定单位·受到伤害" },
            { "EVENT_UNIT_HERO_LEVEL", "指定单位·英雄升级" },
            { "EVENT_UNIT_HERO_SKILL", "指定单位·英雄学习技能" },
            { "EVENT_UNIT_USE_ITEM", "指定单位·使用物品" },
            { "EVENT_UNIT_ATTACKED", "指定单位·被攻击" },
            { "EVENT_UNIT_TARGET_IN_RANGE", "指定单位·目标进入范围" },
            { "EVENT_UNIT_ISSUED_ORDER", "指定单位·被下达命令" },
            { "EVENT_GAME_STATE_LIMIT", "游戏时间限制" },
            { "EVENT_GAME_VICTORY", "游戏胜利" },
            { "EVENT_GAME_END", "游戏结束" },
        };

        /// <summary>
        /// Matches a whole statement, with or without a leading "call". The greedy .* takes
        /// everything between the first "(" and the last ")", so "call Foo(a, Bar(b));" gives "Foo"
        /// and "a, Bar(b)".
        /// </summary>
        static readonly Regex ReCall  = new Regex(@"^(?:call\s+)?([A-Za-z_]\w*)\s*\((.*)\)\s*;?\s*$", RegexOptions.Singleline);
        /// <summary>
        /// Matches "set x[i] = y" and captures "x[i]" as the name and "y" as the right-hand side.
        /// The index part cannot contain "]".
        /// </summary>
        static readonly Regex ReSet   = new Regex(@"^set\s+([A-Za-z_]\w*(?:\[[^\]]*\])?)\s*=\s*(.*)$", RegexOptions.Singleline);
        /// <summary>
        /// Accepts one to four quoted characters. Callers then drop anything that is not exactly
        /// four alphanumerics.
        /// </summary>
        static readonly Regex ReCc4   = new Regex(@"'([^']{1,4})'");
        /// <summary>十六进制四字符码字面量 $XXXXXXXX —— fourCC 的另一种写法。
        /// 地图里好些地方是写成 'AHtb' 这种单引号形式的，但也有人直接写 $41487462。
        /// 如果不转换，后续一切「认出是哪个技能/物品/单位」的逻辑全部漏掉这种写法。</summary>
        static readonly Regex ReHex4  = new Regex(@"\$([0-9A-Fa-f]{8})");

        /// <summary>从脚本里认出局部变量所用的哈希表名、页变量名和步骤键。</summary>
        public static JCtx Detect(string[] lines)
        {
            var ctx = new JCtx();
            // Captures the hashtable from the first argument and the multiplier variable from
            // "GetHandleId(GetTriggeringTrigger()) * page" in any Save or Load call.
            var rePage = new Regex(@"(?:Save|Load)\w+\(\s*([A-Za-z_]\w*)\s*,\s*GetHandleId\(GetTriggeringTrigger\(\)\)\s*\*\s*([A-Za-z_]\w*)", RegexOptions.Compiled);
            // Accepts the step key in either the 0x or the $ hex form. Both forms are folded to
            // one spelling by NormalizeKey.
            var reStep = new Regex(@"SaveInteger\(\s*([A-Za-z_]\w*)\s*,\s*GetHandleId\(GetTriggeringTrigger\(\)\)\s*,\s*(0x[0-9A-Fa-f]+|\$[0-9A-Fa-f]{8})", RegexOptions.Compiled);
            foreach (var line in lines)
            {
                // Each match overwrites Ht and Page until ctx.Ok reports true, after which later
                // lines cannot change them.
                if (!ctx.Ok)
                {
                    var mp = rePage.Match(line);
                    if (mp.Success)
                    {
                        ctx.Ht = mp.Groups[1].Value;
                        ctx.Page = mp.Groups[2].Value;
                    }
                }
                // Only the first SaveInteger line that matches supplies the step key.
                if (ctx.StepKey.Length == 0)
                {
                    var mk = reStep.Match(line);
                    if (mk.Success) ctx.StepKey = NormalizeKey(mk.Groups[2].Value);
                }
                // Stops early once both parts are found; otherwise every line is scanned.
                if (ctx.Ok && ctx.StepKey.Length > 0) break;
            }
            return ctx;
        }

        /// <summary>键统一写法：$XXXXXXXX / 0xXXXX → #XXXX（大写）。</summary>
        public static string NormalizeKey(string key)
        {
            // A null key becomes "". "$0000ABCD" first becomes "0x0000ABCD" and then "#0000ABCD",
            // and "0xff" becomes "#FF". Decimal numbers and variable names come back only trimmed.
            string k = (key ?? "").Trim();
            if (k.StartsWith("$") && k.Length == 9) k = "0x" + k.Substring(1);
            if (k.StartsWith("0x") || k.StartsWith("0X")) return "#" + k.Substring(2).ToUpperInvariant();
            return k;
        }

        /// <summary>
        /// Both sides are normalised, so a $ literal and a 0x literal with the same digits compare
        /// equal. The detected key and the two fixed keys count as step keys.
        /// </summary>
        static bool IsStepKey(string key)
        {
            string k = NormalizeKey(key);
            if (k.Length == 0) return false;
            if (Ctx.StepKey.Length > 0 && k == Ctx.StepKey) return true;
            return k == "#CFDE6C76" || k == "#ECE825E7";
        }

        /// <summary>把十六进制 fourCC 字面量统一成单引号形式：$41487462 → 'AHtb'。
        /// 不含 $ 时原样返回；转不成可打印 ASCII 的保持原样。</summary>
        public static string NormCc4(string s)
        {
            // Returns early so that strings without "$" skip the regex.
            if (string.IsNullOrEmpty(s) || s.IndexOf('$') < 0) return s;
            return ReHex4.Replace(s, m =>
            {
                // If the conversion throws, the original $ literal is kept.
                try
                {
                    string asc = HexToAscii(m.Groups[1].Value);
                    if (asc != null) return "'" + asc + "'";
                }
                catch { }
                return m.Value;
            });
        }
        /// <summary>
        /// Reads each pair of hex digits as one character, first pair first: "41424344" gives
        /// "ABCD". Returns null if any byte falls outside printable ASCII 32–126.
        /// </summary>
        static string HexToAscii(string hex)
        {
            if (hex.Length != 8) return null;
            var sb = new StringBuilder(4);
            for (int i = 0; i < 8; i += 2)
            {
                int b = Convert.ToInt32(hex.Substring(i, 2), 16);
                if (b < 32 || b > 126) return null;   // 不是可打印 ASCII，可能不是 fourCC
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends "（name）" after each quoted four-character alphanumeric code that src.AbilityName
        /// resolves. The text is unchanged when there is no source or no object data, or when the
        /// name is empty or equals the code.
        /// </summary>
        public static string AnnotateCodes(string s, JSource src)
        {
            if (string.IsNullOrEmpty(s) || src == null || src.Obj == null) return s;
            return ReCc4.Replace(s, m =>
            {
                int end = m.Index + m.Length;
                // 紧跟全角「（」说明已经带了说明，不重复叠加
                if (end < s.Length && s[end] == '（') return m.Value;
                string code = m.Groups[1].Value;
                if (code.Length != 4 || !Regex.IsMatch(code, @"^[0-9A-Za-z]{4}$")) return m.Value;
                string n = src.AbilityName(code);
                if (string.IsNullOrEmpty(n) || n == code) return m.Value;
                return m.Value + "（" + n + "）";
            });
        }

        /// <summary>把一个表达式转成人话。</summary>
        public static string Expr(string e, JSource src)
        {
            if (e == null) return "";
            if (src != null) Src = src;
            // The order of steps matters. Hex literals must be quoted before AnnotateCodes can see
            // them. RewriteCalls then sends arguments back through Expr, and on that second pass
            // the full-width bracket check stops a code from being annotated twice.
            return RewriteCalls(AnnotateCodes(NormCc4(e.Trim()), src));
        }

        /// <summary>扫一遍字符串，把里面每个函数调用都替换成中文。</summary>
        static string RewriteCalls(string s)
        {
            // Copies the text one identifier at a time. An identifier that is immediately followed
            // by "(" and is not a keyword is replaced, together with its balanced argument list,
            // by RenderCall's output. "Foo (x)", with a space before the bracket, is not treated
            // as a call. If anything throws, the input comes back unchanged.
            try
            {
                var sb = new StringBuilder();
                int i = 0;
                while (i < s.Length)
                {
                    char c = s[i];
                    if (char.IsLetter(c) || c == '_')
                    {
                        int j = i;
                        while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
                        string word = s.Substring(i, j - i);
                        if (j < s.Length && s[j] == '(' && !IsKeyword(word))
                        {
                            // The loop starts on the opening bracket, so dep becomes 1 there and
                            // the break happens on its matching ")". Brackets inside double-quoted
                            // text are ignored.
                            int dep = 0, k = j; bool inq = false;
                            for (; k < s.Length; k++)
                            {
                                char ch = s[k];
                                if (ch == '"') inq = !inq;
                                if (inq) continue;
                                if (ch == '(') dep++;
                                else if (ch == ')') { dep--; if (dep == 0) break; }
                            }
                            // With no matching ")", k reaches the end of the text. The name is
                            // then copied as plain text and scanning resumes right after it.
                            if (k < s.Length)
                            {
                                string inner = s.Substring(j + 1, k - j - 1);
                                sb.Append(RenderCall(word, inner));
                                i = k + 1;
                                continue;
                            }
                        }
                        // Jumps past the whole identifier so that digits or letters inside it are
                        // not scanned again.
                        sb.Append(word);
                        i = j;
                        continue;
                    }
                    sb.Append(c);
                    i++;
                }
                return sb.ToString();
            }
            catch { return s; }
        }

        /// <summary>
        /// Keeps forms such as "if(", "not(" and "and(" from being treated as function calls.
        /// </summary>
        static bool IsKeyword(string w)
        {
            switch (w)
            {
                case "if": case "or": case "then": case "else": case "loop":
                case "call": case "true": case "null": case "elseif":
                case "return": case "endif": case "false": case "takes":
                case "endloop": case "returns": case "nothing": case "exitwhen":
                case "function": case "set": case "and": case "not":
                    return true;
            }
            return false;
        }

        /// <summary>渲染一个函数调用。</summary>
        public static string RenderCall(string name, string innerArgs)
        {
            // 特例：Load 系列读局部 → 「局部[键]」
            if (Ctx.Ok && name.StartsWith("Load", StringComparison.Ordinal))
            {
                // With a detected context, a Load on the local hashtable whose second argument
                // mentions the page variable renders as "局部[key]", with the key normalised.
                var cargs = SplitArgs(innerArgs);
                if (cargs.Count >= 3 && cargs[0] == Ctx.Ht && cargs[1].IndexOf(Ctx.Page, StringComparison.Ordinal) >= 0)
                    return "局部[" + NormalizeKey(cargs[2]) + "]";
            }

            // A title that differs from the name is taken to mean the WTG library knows this call.
            // Only in that case is a template looked up.
            string title = WtgLoader.TitleOf("action", name);

            // WTG 里若有模板且带 ${...}，自己替换占位符
            if (title != name)
            {
                string tpl = WtgLoader.TemplateOf("action", name);
                if (string.IsNullOrEmpty(tpl)) tpl = WtgLoader.TemplateOf("call", name);   // 兼容旧缓存
                if (!string.IsNullOrEmpty(tpl) && tpl.Contains("${"))
                {
                    var args = SplitArgs(innerArgs);
                    int idx = 0;
                    // Placeholders are filled from left to right with the arguments in order, each
                    // rendered by Expr. With template "对 ${a} 造成 ${b}" and arguments "u, 100" the
                    // result is "对 u 造成 100". Extra placeholders stay as they are, and extra
                    // arguments are dropped.
                    string outTxt = Regex.Replace(tpl, @"\$\{[^}]*\}", m =>
                    {
                        if (idx < args.Count) return Expr(args[idx++], Src);
                        return m.Value;
                    });
                    // If no placeholder was filled, for example because the call has no arguments,
                    // the plain title(args) form is used instead.
                    if (idx > 0) return outTxt;
                }
            }

            // 没有模板时按「名称(参数)」输出，参数也转成人话
            string argsTxt = string.IsNullOrWhiteSpace(innerArgs) ? "" : Expr(innerArgs, Src).Trim();
            return title + "(" + argsTxt + ")";
        }

        /// <summary>
        /// Splits on commas that are outside round brackets, square brackets and double quotes.
        /// "f(a,b), c[1,2]" gives "f(a,b)" and "c[1,2]". An empty middle piece is kept ("a,,b"
        /// gives three items), but an empty last piece is dropped.
        /// </summary>
        public static List<string> SplitArgs(string s)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(s)) return list;
            int dep = 0; int start = 0; bool inq = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') inq = !inq;
                if (inq) continue;
                if (c == '(' || c == '[') dep++;
                else if (c == ')' || c == ']') dep--;
                else if (c == ',' && dep == 0) { list.Add(s.Substring(start, i - start).Trim()); start = i + 1; }
            }
            string last = s.Substring(start).Trim();
            if (last.Length > 0) list.Add(last);
            return list;
        }

        /// <summary>事件人话。标题从 WTG 事件库查；参数里的事件常量用静态表换成中文；
        /// 认不出的调用原样输出。</summary>
        public static List<string> Events(JTrigger t, JSource src)
        {
            var outs = new List<string>();
            foreach (var ev in t.Events)
            {
                string raw = NormCc4(ev);
                // Only lines of the form "call Name(...)" are parsed. Any other line is listed
                // after hex normalisation and nothing else.
                var m = Regex.Match(raw, @"^\s*call\s+([A-Za-z_]\w*)\s*\((.*)\)\s*;?\s*$", RegexOptions.Singleline);
                if (!m.Success) { outs.Add(raw); continue; }
                string name = m.Groups[1].Value;
                var args = SplitArgs(m.Groups[2].Value);
                var renderedArgs = new List<string>();
                for (int i = 1; i < args.Count; i++)       // 第 0 个参数是事件资源，跳过
                {
                    string arg = args[i];
                    // Event constants are swapped for Chinese labels before Expr, so they appear
                    // as readable text inside the argument list.
                    foreach (var kv in EventNames) arg = arg.Replace(kv.Key, kv.Value);
                    renderedArgs.Add(Expr(arg, src));
                }
                string title = WtgLoader.TitleOf("event", name);
                var sb = new StringBuilder();
                sb.Append(title);
                // Produces "title：arg1，arg2". An event with only the resource argument shows the
                // title alone.
                if (renderedArgs.Count > 0) sb.Append("：").Append(string.Join("，", renderedArgs.ToArray()));
                outs.Add(sb.ToString());
            }
            // Gives an empty event list a visible placeholder line instead of no lines at all.
            if (outs.Count == 0) outs.Add("（无静态事件注册 —— 可能是动态注册，或该触发器由别的触发器派发）");
            return outs;
        }

        public static List<string> Conditions(JTrigger t, Dictionary<string, JFunc> funcs, JSource src)
        {
            var outs = new List<string>();
            // An empty body means the condition function was not found or has no lines. The result
            // is then a single "（无）".
            var body = JFromCreate.Body(funcs, t.CondFunc);
            if (body.Count == 0) { outs.Add("（无）"); return outs; }
            foreach (var raw in body)
            {
                string s = raw.Trim();
                if (s.Length == 0 || s.StartsWith("//") || s == "endfunction") continue;
                // "return X" shows only X, local declarations are hidden, and any other line is
                // rendered whole.
                if (s.StartsWith("return ")) outs.Add(Expr(s.Substring(7), src));
                else if (s.StartsWith("local ")) continue;
                else outs.Add(Expr(s, src));
            }
            if (outs.Count == 0) outs.Add("（无）");
            return outs;
        }

        /// <summary>
        /// A maxLines of zero or less means no limit. emitted counts only the lines that are shown,
        /// comments included. depth follows if/elseif/else/loop nesting and turns into four spaces
        /// per level.
        /// </summary>
        public static List<string> Actions(JTrigger t, Dictionary<string, JFunc> funcs, JSource src, int maxLines)
        {
            var outs = new List<string>();
            var body = JFromCreate.Body(funcs, t.ActionFunc);
            int depth = 0;
            int emitted = 0;

            foreach (var raw in body)
            {
                // The limit is checked before a line is filtered. With maxLines 3, the marker is
                // added on the next raw line after three shown lines, even if that line and all
                // later ones would have been hidden, such as a lone endif.
                if (maxLines > 0 && emitted >= maxLines)
                {
                    outs.Add("…（还有更多，已省略）");
                    break;
                }
                string s = raw.Trim();
                if (s.Length == 0) continue;
                if (s.StartsWith("//")) { outs.Add(Pad(depth) + s); emitted++; continue; }
                if (s.StartsWith("local ")) continue;

                // set <page> = …   → 并入局部，直接不显示；set ydl_* → 噪音
                if (s.StartsWith("set "))
                {
                    var ms = ReSet.Match(s);
                    if (ms.Success)
                    {
                        string name = ms.Groups[1].Value;
                        string rhs = ms.Groups[2].Value.Trim();
                        // Assignments to the page variable and to ydl_ names are hidden. Any other
                        // "set" is shown as "设置 name = value".
                        if (Ctx.Page.Length > 0 && name == Ctx.Page) continue;
                        if (name.StartsWith("ydl_", StringComparison.Ordinal)) continue;
                        outs.Add(Pad(depth) + "设置 " + name + " = " + Expr(rhs, src));
                        emitted++;
                        continue;
                    }
                }

                // call Savexxx / Loadxxx
                if (Ctx.Ok)
                {
                    var mc = ReCall.Match(s);
                    if (mc.Success)
                    {
                        string name = mc.Groups[1].Value;
                        // Save：写进局部 / 传参
                        if (name.StartsWith("Save", StringComparison.Ordinal))
                        {
                            var args = SplitArgs(mc.Groups[2].Value);
                            // Applies only to Save calls with at least four arguments on the
                            // detected hashtable. Step-key saves are dropped. A second argument
                            // that mentions the page variable marks a local write. A second
                            // argument that lacks the triggering-trigger handle marks a parameter
                            // write. Any other Save falls through and renders as a normal call.
                            if (args.Count >= 4 && args[0] == Ctx.Ht)
                            {
                                // 步骤键：对应「运行步骤·N」，去掉
                                if (IsStepKey(args[2])) continue;

                                if (args[1].IndexOf(Ctx.Page, StringComparison.Ordinal) >= 0)
                                {
                                    outs.Add(Pad(depth) + "局部[" + NormalizeKey(args[2]) + "] = " + Expr(args[3], src));
                                    emitted++;
                                    continue;
                                }
                                if (args[1].IndexOf("GetHandleId(GetTriggeringTrigger())", StringComparison.Ordinal) < 0)
                                {
                                    outs.Add(Pad(depth) + "传参[" + NormalizeKey(args[2]) + "] = " + Expr(args[3], src));
                                    emitted++;
                                    continue;
                                }
                            }
                        }
                        // Load<Type> 顶层作为表达式语句没有意义 —— 地图正常逻辑里读值的 Load 都出现在
                        // 赋值或 if 条件里，这里出现的 Load 是 set 渲染路径漏掉的。过滤掉，不显示。
                        if (name.StartsWith("Load", StringComparison.Ordinal))
                        {
                            var args = SplitArgs(mc.Groups[2].Value);
                            // A Load of a local used as a bare statement is hidden. Other Load
                            // statements render normally further down.
                            if (args.Count >= 3 && args[0] == Ctx.Ht && args[1].IndexOf(Ctx.Page, StringComparison.Ordinal) >= 0)
                                continue;
                        }
                    }
                }

                // if
                if (s.StartsWith("if ") || s.StartsWith("if("))
                {
                    // Removes the leading "if" and trailing "then". If there is no "then", the
                    // regex does not match and the whole line, "if" included, is rendered.
                    string cond = Regex.Replace(s, @"^\s*if\s*(.*?)\s*then\s*$", "$1", RegexOptions.Singleline);
                    outs.Add(Pad(depth) + "如果 " + Expr(cond, src));
                    depth++;
                    emitted++;
                    continue;
                }
                if (s.StartsWith("elseif "))
                {
                    // elseif goes back to the level of its if to print, then indents again for its
                    // body. else works the same way.
                    depth--; if (depth < 0) depth = 0;
                    string cond = Regex.Replace(s, @"^\s*elseif\s*(.*?)\s*then\s*$", "$1", RegexOptions.Singleline);
                    outs.Add(Pad(depth) + "否则如果 " + Expr(cond, src));
                    depth++;
                    emitted++;
                    continue;
                }
                if (s == "else")
                {
                    depth--; if (depth < 0) depth = 0;
                    outs.Add(Pad(depth) + "否则");
                    depth++;
                    emitted++;
                    continue;
                }
                // endif and endloop print nothing and only reduce the indent, which never drops
                // below zero.
                if (s == "endif") { depth--; if (depth < 0) depth = 0; continue; }
                if (s == "loop") { outs.Add(Pad(depth) + "循环"); depth++; emitted++; continue; }
                if (s == "endloop") { depth--; if (depth < 0) depth = 0; continue; }
                if (s.StartsWith("exitwhen "))
                {
                    // Substring(9) removes "exitwhen " and keeps the condition.
                    outs.Add(Pad(depth) + "退出循环当 " + Expr(s.Substring(9), src));
                    emitted++;
                    continue;
                }
                // 独立调用：call X(args) 或 X(args) —— 全部走同一套渲染
                if (s.StartsWith("call "))
                {
                    // Removing "call " lets RewriteCalls see the function name at the start of the
                    // text.
                    outs.Add(Pad(depth) + Expr(s.Substring(5).Trim(), src));
                    emitted++;
                    continue;
                }
                // A bare "return" is hidden. "return x" falls through and is rendered whole.
                if (s == "return") continue;

                outs.Add(Pad(depth) + Expr(s, src));
                emitted++;
            }
            if (outs.Count == 0) outs.Add("（无）");
            return outs;
        }

        /// <summary>
        /// Four spaces per level. Negative levels are treated as zero.
        /// </summary>
        static string Pad(int n)
        {
            return new string(' ', Math.Max(0, n) * 4);
        }

        /// <summary>一眼定位用的小标题：顺序 + 变量名 + 技能 fourCC ·中文名。</summary>
        public static string Title(JTrigger t, Dictionary<string, JFunc> funcs, JSource src)
        {
            // Scans the condition line and the condition body for letter-led four-character codes.
            // Only codes that the source names are kept, each once, in order of first appearance.
            // A heading looks like "#3  Var   [A000·name] [A001·name]". Without source or object
            // data, no codes are listed.
            var ids = new List<string>();
            if (src != null && src.Obj != null)
            {
                var sb = new StringBuilder();
                sb.Append(NormCc4(t.CondLine ?? ""));
                foreach (var l in JFromCreate.Body(funcs, t.CondFunc)) sb.Append(' ').Append(NormCc4(l));
                foreach (Match am in ReCc4.Matches(sb.ToString()))
                {
                    string cc = am.Groups[1].Value;
                    if (cc.Length != 4 || !Regex.IsMatch(cc, @"^[A-Za-z][0-9A-Za-z]{3}$")) continue;  // 技能码必字母开头
                    // Duplicates are found by the "code·" prefix, because the list holds
                    // "code·name" strings rather than bare codes.
                    if (ids.Exists(x => x.StartsWith(cc + "·", StringComparison.Ordinal))) continue;
                    string n = src.AbilityName(cc);
                    if (!string.IsNullOrEmpty(n) && n != cc) ids.Add(cc + "·" + n);
                }
            }
            string head = "#" + t.Idx + "  " + t.Var;
            if (ids.Count > 0) head += "   [" + string.Join("] [", ids.ToArray()) + "]";
            return head;
        }

        /// <summary>整段拼好，供预览使用。withSection=true 时用 Title 做标题（给 .txt 导出）。</summary>
        public static string Trigger(JTrigger t, Dictionary<string, JFunc> funcs, JSource src, int maxActionLines, bool withSection)
        {
            var sb = new StringBuilder();
            // With withSection the Title heading is used; otherwise the heading is the variable
            // name with its line number. Action lines get a two-space lead, with nesting indents
            // from Pad added after it.
            sb.AppendLine("【触发器】" + (withSection ? Title(t, funcs, src) : t.Var + "（第 " + t.Line + " 行）"));
            sb.AppendLine("【事件】");
            foreach (var l in Events(t, src)) sb.AppendLine("    " + l);
            sb.AppendLine("【条件】");
            foreach (var l in Conditions(t, funcs, src)) sb.AppendLine("    " + l);
            sb.AppendLine("【动作】");
            foreach (var l in Actions(t, funcs, src, maxActionLines)) sb.AppendLine("  " + l);
            return sb.ToString();
        }

        // ===== 分组：把同一件技能的几个触发器归到一起，看出完整逻辑 =====
        // 从一个触发器的条件里抽出它引用的技能（和 Title 用的是同一套 ReCc4）
        public static List<string> AbilityIdsOf(JTrigger t, Dictionary<string, JFunc> funcs)
        {
            // Uses the same extraction as Title but needs no source. It returns bare codes, each
            // once, in order of first appearance, so triggers that share a code can be grouped
            // even when the code has no name.
            var ids = new List<string>();
            var sb = new StringBuilder();
            sb.Append(NormCc4(t.CondLine ?? ""));
            foreach (var l in JFromCreate.Body(funcs, t.CondFunc)) sb.Append(' ').Append(NormCc4(l));
            foreach (Match am in ReCc4.Matches(sb.ToString()))
            {
                string cc = am.Groups[1].Value;
                if (cc.Length != 4 || !Regex.IsMatch(cc, @"^[A-Za-z][0-9A-Za-z]{3}$")) continue;
                if (!ids.Contains(cc)) ids.Add(cc);
            }
            return ids;
        }
    }
}
