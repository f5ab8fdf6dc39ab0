/*
 * Holds the AI service settings, read from and written to ai_config.json beside the program using
 * JavaScriptSerializer. Load repairs what it reads: it guesses a missing Provider from the
 * address, creates Keys, and clamps Timeout. It returns the first preset with no key when the file
 * is missing or unreadable. SwitchTo swaps in a preset's address and model plus that service's
 * stored key, and Ready checks whether a request could be sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace War3MapCheck
{
    /// <summary>
    /// AI 接口设置，存成程序目录下的 ai_config.json。每个服务的 key 分开记在 Keys 里。
    /// </summary>
    internal class AiConfig
    {
        public string Provider = "", BaseUrl = "", ApiKey = "", Model = "", Extra = "";
        /// <summary>
        /// Only Load applies the clamp (for example 5 becomes 10 and 1000 becomes 900). A value set
        /// in code goes straight to Ai.Chat, which treats 0 or less as 120.
        /// </summary>
        public int Timeout = 120;                                            // 秒（10..900）
        /// <summary>
        /// SwitchTo only reads from this map. Callers put a key here themselves before Save if it
        /// should be remembered per service.
        /// </summary>
        public Dictionary<string, string> Keys = new Dictionary<string, string>();

        public static string Path { get { return System.IO.Path.Combine(Program.BaseDir, "ai_config.json"); } }

        /// <summary>读不到或读坏了 ⇒ 第一个预设、没有 key</summary>
        public static AiConfig Load()
        {
            try
            {
                if (File.Exists(Path))
                {
                    AiConfig c = new JavaScriptSerializer().Deserialize<AiConfig>(File.ReadAllText(Path, Encoding.UTF8));
                    if (c != null)
                    {
                        // 只存了地址的旧文件：按地址认出是哪家
                        if (string.IsNullOrEmpty(c.Provider) && !string.IsNullOrEmpty(c.BaseUrl)) c.Provider = Providers.Detect(c.BaseUrl);
                        if (c.Keys == null) c.Keys = new Dictionary<string, string>();
                        c.Timeout = Math.Max(10, Math.Min(900, c.Timeout));
                        return c;
                    }
                }
            }
            catch { }
            Provider p = Providers.All[0];
            return new AiConfig { Provider = p.Name, BaseUrl = p.BaseUrl, Model = p.Model };
        }

        public void Save()
        {
            // UTF8Encoding(false) writes the file without a BOM.
            File.WriteAllText(Path, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
        }

        /// <summary>地址和模型都有，并且有 key 或这家不用 key</summary>
        [ScriptIgnore]
        public bool Ready
        {
            get
            {
                // Because of [ScriptIgnore], this computed value is not saved to the JSON. A key
                // may be left out only when the provider's KeyHint contains "不用 key".
                if (string.IsNullOrEmpty(BaseUrl) || string.IsNullOrEmpty(Model)) return false;
                return !string.IsNullOrEmpty(ApiKey) || Providers.Find(Provider).KeyHint.Contains("不用 key");
            }
        }

        /// <summary>换服务：预设的地址与模型覆盖当前值（自定义保留手填的），key 取这家自己存过的</summary>
        public void SwitchTo(string name)
        {
            Provider = name;
            Provider p = Providers.Find(name);
            // The custom entry keeps whatever address and model were typed in.
            if (name != "自定义") { BaseUrl = p.BaseUrl; Model = p.Model; }
            string k;
            // A null name, or a service with no saved key, clears ApiKey instead of carrying the
            // previous service's key over.
            ApiKey = name != null && Keys.TryGetValue(name, out k) ? k : "";
        }
    }
}
