/*
 * Tests the script-side code without a map package. It covers trigger extraction and rendering
 * from a small embedded JASS script, the command line's output and exit codes, object-table
 * lookups, and AiConfig loading and saving. Script holds two triggers and is also used by AiTests.
 * Temp writes each fixture into its own new temp folder, and Cli captures what Run prints by
 * swapping Console.Out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// 好几组测试会换 Console.Out、写程序目录，不并行跑
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace War3MapCheck.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// gg_trg_Fire has a condition, a spell event and an action; gg_trg_Tick has a periodic
        /// timer event and an action. Other tests patch this text with string.Replace, so the exact
        /// wording of its lines matters.
        /// </summary>
        internal const string Script = @"globals
    trigger gg_trg_Fire = null
    trigger gg_trg_Tick = null
endglobals
function Trig_Fire_Conditions takes nothing returns boolean
    if ( not ( GetSpellAbilityId() == 'AHtb' ) ) then
        return false
    endif
    return true
endfunction
function Trig_Fire_Actions takes nothing returns nothing
    call UnitDamageTargetBJ( GetTriggerUnit(), GetSpellTargetUnit(), 200.00, ATTACK_TYPE_HERO, DAMAGE_TYPE_FIRE )
endfunction
function InitTrig_Fire takes nothing returns nothing
    set gg_trg_Fire = CreateTrigger(  )
    call TriggerRegisterAnyUnitEventBJ( gg_trg_Fire, EVENT_PLAYER_UNIT_SPELL_EFFECT )
    call TriggerAddCondition( gg_trg_Fire, Condition( function Trig_Fire_Conditions ) )
    call TriggerAddAction( gg_trg_Fire, function Trig_Fire_Actions )
endfunction
function Trig_Tick_Actions takes nothing returns nothing
    call SetUnitLifeBJ( GetTriggerUnit(), 100 )
endfunction
function InitTrig_Tick takes nothing returns nothing
    set gg_trg_Tick = CreateTrigger(  )
    call TriggerRegisterTimerEventPeriodic( gg_trg_Tick, 2.00 )
    call TriggerAddAction( gg_trg_Tick, function Trig_Tick_Actions )
endfunction";

        static string Temp(string name, string text)
        {
            // A GUID-named folder per call keeps fixtures with the same name apart, such as two
            // war3map.j files.
            string d = Path.Combine(Path.GetTempPath(), "wmc_core_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            string p = Path.Combine(d, name);
            File.WriteAllText(p, text);
            return p;
        }

        static int Cli(out string output, params string[] args)
        {
            // Console.Out is restored in finally, so output is captured even if Run throws.
            TextWriter old = Console.Out; StringWriter w = new StringWriter(); Console.SetOut(w);
            try { return War3MapCheck.Cli.Run(args); }
            finally { Console.SetOut(old); output = w.ToString(); }
        }

        [Fact]
        public void TriggerShowsConditionAndActionBodiesWithChineseTitles()
        {
            string[] lines = Script.Replace("\r\n", "\n").Split('\n');
            List<JTrigger> all = JFromCreate.Extract(lines);
            Render.Ctx = Render.Detect(lines);
            // Rendering here gets null instead of a JSource.
            string text = Render.Trigger(all[0], JFromCreate.FuncIndex(lines), null, 0, true);
            Assert.Contains("'AHtb'", text);                               // 条件函数的体
            Assert.Contains("200", text);                                  // 动作函数的体
            Assert.DoesNotContain("TriggerRegisterAnyUnitEventBJ", text);  // 标题来自内嵌的 TriggerData
            Assert.DoesNotContain("UnitDamageTargetBJ", text);
        }

        // 同一变量用 set 再建一个触发器：前一个到此为止
        [Fact]
        public void SetCreateTriggerAgainStartsANewTrigger()
        {
            // A second set/CreateTrigger is added after Tick's AddAction. Extraction should then
            // give three triggers: the second keeps one event and its own action, and the third
            // uses Trig_Fire_Actions.
            string[] lines = Script.Replace("function Trig_Tick_Actions )", "function Trig_Tick_Actions )\n    set gg_trg_Tick = CreateTrigger(  )\n" +
                "    call TriggerRegisterTimerEventPeriodic( gg_trg_Tick, 5.00 )\n    call TriggerAddAction( gg_trg_Tick, function Trig_Fire_Actions )")
                .Replace("\r\n", "\n").Split('\n');
            List<JTrigger> all = JFromCreate.Extract(lines);
            Assert.Equal(3, all.Count);
            Assert.Single(all[1].Events);
            Assert.Equal("Trig_Tick_Actions", all[1].ActionFunc);
            Assert.Equal("Trig_Fire_Actions", all[2].ActionFunc);
        }

        // 条件体里的十六进制 fourCC（$41487462 = 'AHtb'）也认得出技能
        [Fact]
        public void HexAbilityCodeInConditionBodyNamesTheAbility()
        {
            string[] lines = Script.Replace("== 'AHtb'", "== $41487462").Replace("\r\n", "\n").Split('\n');
            JTrigger t = JFromCreate.Extract(lines)[0];
            Dictionary<string, JFunc> funcs = JFromCreate.FuncIndex(lines);
            Assert.Equal(new[] { "AHtb" }, Render.AbilityIdsOf(t, funcs));
            // The name in the title comes from the standard object data loaded into an empty
            // JSource.
            JSource src = new JSource { Obj = new ObjTable() }; src.Obj.LoadStd();
            Assert.Contains("[AHtb·" + src.AbilityName("AHtb") + "]", Render.Title(t, funcs, src));
        }

        [Fact]
        public void CliPrintsEveryTriggerOrSaysWhyNot()
        {
            string o, j = Temp("war3map.j", Script);
            // Exit codes are 0 for the full script, 1 for a three-line file, and 2 with no path or
            // a missing file.
            Assert.Equal(0, Cli(out o, "--cli", j));
            Assert.Contains("#1  gg_trg_Tick", o);
            Assert.Contains("共 2 个触发器", o);
            Assert.Equal(1, Cli(out o, "--cli", Temp("short.j", "a\nb\nc")));
            Assert.Contains("没有可分析的脚本", o);
            Assert.Equal(2, Cli(out o, "--cli"));
            Assert.Equal(2, Cli(out o, "--cli", j + ".missing"));
            Assert.Contains("用法", o);
        }

        [Fact]
        public void ObjectListsPreferArrayFieldsOverCommaText()
        {
            ObjTable t = new ObjTable(); t.LoadStd();
            Assert.NotEqual("", t.NameOf("AHtb"));                         // 内嵌的 StdObjects.txt
            ObjEntry e = new ObjEntry { Id = "H000", Type = "单位" };
            // Comma text in F gives both resolved names joined with "、".
            e.F["abilList"] = "AHtb,AHtc";
            Assert.Equal(t.Resolve("AHtb") + "、" + t.Resolve("AHtc"), t.AbilityListOf(e));
            // Once A holds an array for the same field, the array wins and the result is exactly
            // "zzzz".
            e.A["abilList"] = new[] { "zzzz" };
            Assert.Equal("zzzz", t.AbilityListOf(e));
            // An entry with no buff fields gives an empty string.
            Assert.Equal("", t.BuffsOf(e));
        }

        // 只有祖父有名字：父在子之前解析过，子还得拿到祖父的名字
        [Fact]
        public void ParentChainBorrowsGrandparentName()
        {
            string j = Temp("war3map.j", Script);
            // LoadFromNear reads table/ability.ini next to the script. A002 points to A001, which
            // points to A000, and only A000 has a Name.
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(j), "table"));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(j), "table", "ability.ini"),
                "[A000]\nName = \"火球\"\n[A001]\n_parent = \"A000\"\n[A002]\n_parent = \"A001\"\n");
            ObjTable t = ObjTable.LoadFromNear(j);
            Assert.Equal("火球", t.Ability["A001"].Name);
            Assert.Equal("火球", t.Ability["A002"].Name);
        }
    }

    public class AiConfigTests : IDisposable
    {
        /// <summary>
        /// The constructor and Dispose both delete the file, so each test starts without one and
        /// leaves none behind.
        /// </summary>
        public AiConfigTests() { File.Delete(AiConfig.Path); }
        public void Dispose() { File.Delete(AiConfig.Path); }

        [Fact]
        public void NoFileGivesFirstPresetWithoutKey()
        {
            AiConfig c = AiConfig.Load();
            Assert.Equal(Providers.All[0].Name, c.Provider);
            Assert.Equal(Providers.All[0].BaseUrl, c.BaseUrl);
            // Ready is expected to be false, so the first preset must need a key.
            Assert.False(c.Ready);
        }

        [Fact]
        public void EachServiceKeepsItsOwnKeyAcrossSaves()
        {
            AiConfig c = AiConfig.Load();
            // The key is set both as the current ApiKey and in Keys under that service before
            // saving.
            c.SwitchTo("OpenAI"); c.ApiKey = c.Keys["OpenAI"] = "k-openai"; c.Save();
            c = AiConfig.Load(); c.SwitchTo("智谱 GLM");
            Assert.Equal("glm-4-flash", c.Model);
            Assert.False(c.Ready);                                         // 这家还没填 key
            c.SwitchTo("本地 Ollama");
            Assert.True(c.Ready);                                          // 本地服务不用 key
            // An address typed before switching to the custom entry survives the switch.
            c.BaseUrl = "http://127.0.0.1:9/v1"; c.SwitchTo("自定义");
            Assert.Equal("http://127.0.0.1:9/v1", c.BaseUrl);              // 自定义保留手填的地址
            c.Save();
            // After a reload, switching back brings the stored key back from Keys.
            c = AiConfig.Load(); c.SwitchTo("OpenAI");
            Assert.Equal("k-openai", c.ApiKey);
            Assert.True(c.Ready);
        }

        [Fact]
        public void FileWithOnlyAnAddressNamesItsProvider()
        {
            // A file in the older form has only address, model and key, with no Provider and no
            // Timeout.
            File.WriteAllText(AiConfig.Path, "{\"BaseUrl\":\"https://api.moonshot.cn/v1\",\"Model\":\"moonshot-v1-8k\",\"ApiKey\":\"k\"}");
            AiConfig c = AiConfig.Load();
            Assert.Equal("月之暗面 Kimi", c.Provider);
            // The missing Timeout keeps the field default of 120, which is already inside the 10
            // to 900 clamp.
            Assert.Equal(120, c.Timeout);
        }
    }
}
