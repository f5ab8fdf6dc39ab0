/*
 * Builds chat requests from AiConfig, posts them as JSON to BaseUrl plus /chat/completions, and
 * returns the first choice's message content. Chat is the only network path: Test calls it once,
 * and Batch calls it once per selected trigger. Every failure comes back as null, with a reason in
 * err, rather than as an exception. Batch filters and caps the trigger list first, builds the
 * system prompt once, and then appends one level-two Markdown section per trigger. Parse, Get,
 * ErrorOf and Cut return null or a short snippet instead of throwing, so bad JSON or missing keys
 * end up as readable error text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace War3MapCheck
{
    /// <summary>
    /// OpenAI 兼容的 chat/completions 调用：单个触发器说明、测试连接、批量生成 Markdown。
    /// </summary>
    internal static class Ai
    {
        /// <summary>单个与批量共用的系统提示；cfg.Extra 接在末尾</summary>
        public static string SystemPrompt(AiConfig cfg)
        {
            // A null cfg, or a null or empty Extra, gives the bare prompt. Otherwise Extra follows
            // on its own line, so the prompt ends with a newline plus Extra.
            string extra = cfg == null ? "" : cfg.Extra;
            return "你是《魔兽争霸3》地图触发器分析助手。用户会给你一段由 war3map.j 反推出来的「中文伪触发器」" +
                   "（YDWE 局部变量会被显示成 局部[#哈希]，那是正常现象，代表一个变量）。\n" +
                   "请用作者/玩家都能看懂的话说明它做什么。要求：\n" +
                   "1) 分四段：【触发时机】【做了什么】【数值与公式】【备注】。\n" +
                   "2) 数值只依据给定内容，不要编造；给出公式时把等级/属性代入关系写清楚。\n" +
                   "3) 出现技能名/物品名就沿用，不要另起名字。\n" +
                   "4) 不确定的地方标「（不确定）」。\n" +
                   "5) 简体中文，全文 400 字以内，不要复述原始 JASS。" +
                   (string.IsNullOrEmpty(extra) ? "" : "\n" + extra);
        }

        /// <summary>发一次对话；成功返回 choices[0].message.content，失败返回 null，err 说明原因</summary>
        public static string Chat(AiConfig cfg, string system, string user, out string err)
        {
            err = "";
            // Only the address is required here. An empty ApiKey or Model still sends a request.
            if (cfg == null || string.IsNullOrEmpty(cfg.BaseUrl)) { err = "没填接口地址"; return null; }
            string url = cfg.BaseUrl.Trim().TrimEnd('/') + "/chat/completions";
            // A Timeout of zero or less falls back to 120 seconds.
            int sec = cfg.Timeout > 0 ? cfg.Timeout : 120;
            // MaxJsonLength is lifted to int.MaxValue, so a long rendered trigger does not hit the
            // serializer's default length cap.
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // Null model or texts become empty strings so the JSON always has string fields.
            // stream false asks for one complete reply instead of chunks.
            byte[] body = Encoding.UTF8.GetBytes(js.Serialize(new Dictionary<string, object>
            {
                { "model", cfg.Model ?? "" },
                { "messages", new object[] {
                    new Dictionary<string, object> { { "role", "system" }, { "content", system ?? "" } },
                    new Dictionary<string, object> { { "role", "user" }, { "content", user ?? "" } } } },
                { "stream", false }
            }));
            string text; int code;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "application/json";
                // Both timeouts take milliseconds, so 120 seconds becomes 120000.
                req.Timeout = req.ReadWriteTimeout = sec * 1000;
                req.ServicePoint.Expect100Continue = false;
                // The Authorization header is only added when a key is set; with an empty key the
                // request carries no such header at all.
                if (!string.IsNullOrEmpty(cfg.ApiKey)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + cfg.ApiKey.Trim();
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse()) { code = (int)resp.StatusCode; text = ReadAll(resp); }
            }
            catch (WebException ex)
            {
                // No response object means no HTTP answer arrived (for example a timeout or a
                // refused connection). With a response, the server answered with an error status.
                var resp = ex.Response as HttpWebResponse;
                if (resp == null)
                {
                    err = ex.Status == WebExceptionStatus.Timeout ? "请求超时（" + sec + " 秒没回）" : "连不上 " + url + "：" + ex.Message;
                    return null;
                }
                // 服务回了错误码：带上状态和它自己的说法
                using (resp)
                {
                    err = "HTTP " + (int)resp.StatusCode + " " + resp.StatusDescription;
                    try { text = ReadAll(resp); } catch { text = ""; }   // 错误体读不全也不该抛出去
                }
                // The reason comes from the error fields of the body when it parses. Otherwise it
                // is the first 200 characters of the raw body, such as an HTML 502 page.
                string m = ErrorOf(Parse(text), text);
                if (m.Length > 0) err += "：" + m;
                return null;
            }
            catch (Exception ex) { err = "请求失败：" + ex.Message; return null; }

            // A success status does not guarantee JSON, so a parse failure reports the status code
            // and a 200-character snippet.
            object o = Parse(text);
            if (o == null) { err = "回复不是 JSON（HTTP " + code + "）：" + Cut(text, 200); return null; }
            // Each step of choices[0].message.content goes through Get, so a missing or wrongly
            // typed level yields null instead of throwing.
            var choices = Get(o, "choices") as IList;
            object msg = choices != null && choices.Count > 0 ? Get(choices[0], "message") : null;
            string content = Get(msg, "content") as string;
            if (string.IsNullOrEmpty(content))
            {
                // Some services return 200 with an error object, and that message wins. ErrorOf
                // gets an empty raw string, so it returns "" when no error field exists. For
                // example, {"id":"x","choices":[]} falls through to the "no content" text with the
                // raw snippet.
                string m = ErrorOf(o, "");
                err = m.Length > 0 ? "服务报错：" + m : "回复里没有内容：" + Cut(text, 200);
                return null;
            }
            // 行尾统一成 \r\n：Windows 的多行文本框不认单独的 \n
            return content.Trim().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>测试连接：发一句很短的话；通了返回模型的回复</summary>
        public static string Test(AiConfig cfg, out string info)
        {
            var t0 = DateTime.Now; string err;
            string r = Chat(cfg, "你在做接口连通性测试。", "请只回复：OK", out err);
            // On success this is the elapsed time with one decimal, such as "用时 1.3 秒"; on failure
            // it is Chat's error text.
            info = r != null ? "用时 " + (DateTime.Now - t0).TotalSeconds.ToString("0.0") + " 秒" : err;
            return r;
        }

        /// <summary>发给模型的用户消息：图名 + Render 拼出的中文伪触发器（不含原始 JASS）</summary>
        public static string BuildUser(string mapName, JTrigger t, Dictionary<string, JFunc> funcs, JSource src)
        {
            // This is the same Render.Trigger call (level 0, true) that the command line prints.
            return "地图：" + mapName + "\n\n中文伪触发器：\n" + Render.Trigger(t, funcs, src, 0, true);
        }

        /// <summary>批量生成，返回整份 Markdown（行尾 \r\n）；cancel() 为真时停下并返回已有部分</summary>
        public static string Batch(AiConfig cfg, JSource src, List<JTrigger> all, Dictionary<string, JFunc> funcs, string mapName,
                                   bool onlyAbil, int max, Action<int, int, string> progress, Func<bool> cancel)
        {
            // Selection finishes before any request. A negative max means no cap and 0 picks
            // nothing. With onlyAbil, triggers where Render.AbilityIdsOf finds no ids are skipped
            // and do not count toward max.
            var pick = new List<JTrigger>();
            foreach (var t in all)
            {
                if (max >= 0 && pick.Count >= max) break;
                if (onlyAbil && Render.AbilityIdsOf(t, funcs).Count == 0) continue;
                pick.Add(t);
            }
            var sb = new StringBuilder();
            sb.Append("# ").Append(mapName).Append(" · 人话说明\r\n\r\n");
            sb.Append("> 由「地图J翻译器」生成；模型 ").Append(cfg.Model).Append("；")
              .Append(onlyAbil ? "涉及技能/物品的触发器 " : "触发器 ").Append(pick.Count).Append(" 个。\r\n");
            if (pick.Count == 0) sb.Append("\r\n（没有符合条件的触发器）\r\n");
            // Built once and reused for every request in the batch.
            string sys = SystemPrompt(cfg);
            for (int i = 0; i < pick.Count; i++)
            {
                // Cancel is checked before each request, not during one. If it returns true on the
                // first check, the result is the header plus "完成 0 / n".
                if (cancel != null && cancel()) { sb.Append("\r\n> 已停止：完成 ").Append(i).Append(" / ").Append(pick.Count).Append("\r\n"); break; }
                var t = pick[i];
                string title = Render.Title(t, funcs, src);
                if (progress != null) progress(i + 1, pick.Count, title);   // 正在做第 i+1 个
                string err;
                string r = Chat(cfg, sys, BuildUser(mapName, t, funcs, src), out err);
                sb.Append("\r\n## ").Append(title).Append("\r\n\r\n");
                // A failed request still gets its heading, with the reason as a quote line, so the
                // report has one section per picked trigger.
                sb.Append(r != null ? Demote(r) : "> 生成失败：" + err).Append("\r\n");
            }
            return sb.ToString();
        }

        // 回复里的标题降两级、行尾统一成 \r\n，免得和每段的「## 」混在一起
        static string Demote(string s)
        {
            // \r\n and then lone \r are turned into \n before splitting, so every kind of line
            // break splits exactly once.
            string[] ls = s.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // A "# " line becomes "### " and "## 小标题" becomes "#### 小标题". After this, only Batch's
            // own headings match "\r\n## ".
            for (int i = 0; i < ls.Length; i++) if (ls[i].StartsWith("#")) ls[i] = "##" + ls[i];
            return string.Join("\r\n", ls);
        }

        static string ReadAll(WebResponse r)
        {
            using (var s = r.GetResponseStream())
            using (var rd = new StreamReader(s, Encoding.UTF8)) return rd.ReadToEnd();
        }

        static object Parse(string s)
        {
            // Any exception becomes null, so callers treat invalid JSON the same as a failed
            // parse.
            try { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(s ?? ""); } catch { return null; }
        }

        static object Get(object o, string k)
        {
            // Only JSON objects, which the serializer returns as dictionaries, are looked into.
            // Arrays, strings or null give null.
            var d = o as IDictionary<string, object>; object v;
            return d != null && d.TryGetValue(k, out v) ? v : null;
        }

        // 各家错误体：{"error":{"message":…}}、{"error":"…"}、{"message":…}；都没有就截原文
        static string ErrorOf(object o, string raw)
        {
            object e = Get(o, "error");
            // The first string found wins, in this order: error.message, error as a plain string,
            // top-level message, then detail.
            string m = Get(e, "message") as string ?? e as string ?? Get(o, "message") as string ?? Get(o, "detail") as string;
            return !string.IsNullOrEmpty(m) ? m : Cut(raw, 200);
        }

        /// <summary>
        /// The text is trimmed before cutting. With n = 200, a 250-character string becomes its
        /// first 200 characters plus "…", and null becomes "".
        /// </summary>
        static string Cut(string s, int n) { s = (s ?? "").Trim(); return s.Length > n ? s.Substring(0, n) + "…" : s; }
    }
}
