/*
 * Runs the analysis without a window. It loads the map package or script, extracts the triggers
 * and function index, sets Render's static Ctx and Src, and prints each rendered trigger followed
 * by a total.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace War3MapCheck
{
    /// <summary>
    /// 命令行：War3MapCheck.exe --cli &lt;地图包或脚本&gt;，把每个触发器的中文伪触发器打到控制台。
    /// 0 = 打出了触发器；1 = 没有可分析的脚本；2 = 用法不对 / 文件不存在。
    /// </summary>
    internal static class Cli
    {
        public static int Run(string[] args)
        {
            // The path comes from args[1]; args[0] holds the "--cli" switch, as the tests call it.
            string path = args.Length > 1 ? args[1] : "";
            if (path.Length == 0 || !File.Exists(path))
            {
                Console.WriteLine("用法：War3MapCheck.exe --cli <地图包(.w3x/.w3m)或脚本(war3map.j)>");
                return 2;
            }
            JSource src = JSource.Load(path);
            if (src.Encrypted) { Console.WriteLine("加密图，脚本读不了：" + src.Note); return 1; }
            // A script shorter than 5 lines counts as nothing to analyse, so a three-line file
            // returns 1.
            if (src.Lines.Length < 5)
            {
                Console.WriteLine("没有可分析的脚本" + (src.Note.Length > 0 ? "：" + src.Note : ""));
                return 1;
            }
            List<JTrigger> all = JFromCreate.Extract(src.Lines);
            Dictionary<string, JFunc> funcs = JFromCreate.FuncIndex(src.Lines);
            Render.Ctx = Render.Detect(src.Lines); Render.Src = src;
            foreach (JTrigger t in all) Console.WriteLine(Render.Trigger(t, funcs, src, 0, true));
            Console.WriteLine("共 " + all.Count + " 个触发器");
            return 0;
        }
    }
}
