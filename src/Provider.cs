/*
 * Holds a fixed list of service presets (display name, base URL, default model, and a hint on
 * where to get a key) and maps a name or URL back to a preset. Find falls back to the first preset
 * for an unknown name, while Detect matches by host and falls back to the custom entry, whose
 * empty URL keeps it out of host matching.
 */
using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    class Provider
    {
        public string Name = "", BaseUrl = "", Model = "", KeyHint = "";
        public Provider(string n, string u, string m, string h) { Name = n; BaseUrl = u; Model = m; KeyHint = h; }
    }

    static class Providers
    {
        /// <summary>
        /// Order matters: the first entry is the default for Find and for Detect on empty input,
        /// and Detect returns the first preset whose host matches.
        /// </summary>
        public static readonly List<Provider> All = new List<Provider>
        {
            new Provider("DeepSeek 深度求索", "https://api.deepseek.com/v1",                          "deepseek-chat",       "platform.deepseek.com"),
            new Provider("OpenAI",            "https://api.openai.com/v1",                            "gpt-4o-mini",         "platform.openai.com"),
            new Provider("阿里 通义千问",     "https://dashscope.aliyuncs.com/compatible-mode/v1",    "qwen-plus",           "bailian.console.aliyun.com"),
            new Provider("月之暗面 Kimi",     "https://api.moonshot.cn/v1",                           "moonshot-v1-8k",      "platform.moonshot.cn"),
            new Provider("智谱 GLM",          "https://open.bigmodel.cn/api/paas/v4",                 "glm-4-flash",         "open.bigmodel.cn"),
            new Provider("字节 豆包",         "https://ark.cn-beijing.volces.com/api/v3",             "doubao-pro-32k",       "console.volcengine.com/ark"),
            new Provider("硅基流动 SiliconFlow","https://api.siliconflow.cn/v1",                       "Qwen/Qwen2.5-7B-Instruct", "cloud.siliconflow.cn"),
            new Provider("本地 Ollama",       "http://127.0.0.1:11434/v1",                           "qwen2.5",             "本地服务，不用 key"),
            new Provider("自定义",            "",                                                     "",                     "")
        };

        public static Provider Find(string name) { foreach (Provider p in All) if (p.Name == name) return p; return All[0]; }

        public static string Detect(string baseUrl)
        {
            if (string.IsNullOrEmpty(baseUrl)) return All[0].Name;
            string u = baseUrl.ToLowerInvariant();
            foreach (Provider p in All)
            {
                if (p.BaseUrl.Length == 0) continue;
                string host = p.BaseUrl.ToLowerInvariant().Replace("https://", "").Replace("http://", "").Split('/')[0];
                if (host.Length > 0 && u.Contains(host)) return p.Name;
            }
            return "自定义";
        }
    }

    /// <summary>
    /// Ok requires both Ht and Page to be non-empty; StepKey is not part of the check.
    /// </summary>
    class JCtx { public string Ht = "", Page = "", StepKey = ""; public bool Ok { get { return Ht.Length > 0 && Page.Length > 0; } } }

}
