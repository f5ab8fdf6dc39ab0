/*
 * Writes a minimal WTG trigger file by hand and checks which run-trigger call sites WtgLoader
 * still marks as gated. A small tree of E objects stands for ECA calls. Write serializes that tree
 * recursively, and the helpers Set, If and Run build the pieces. The test also writes
 * TriggerData/ui/extra definition files under the base directory so that each call name has a
 * title and a set number of arguments. It removes them along with the temporary file afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace War3MapCheck.Tests
{
    public class WtgLoaderTests
    {
        // 一条 ECA：Child = 所在子列表号（顶层为 -1）；参数是字符串或嵌套的 E（调用）
        class E
        {
            /// <summary>
            /// Type defaults to 2; the condition here uses 1 and nested argument calls use 3.
            /// </summary>
            public int Type = 2, Child = -1; public string Name;
            public object[] Args = new object[0]; public E[] Kids = new E[0];
        }

        /// <summary>
        /// Strings are written as UTF-8 followed by a zero byte.
        /// </summary>
        static void Z(BinaryWriter w, string s) { w.Write(Encoding.UTF8.GetBytes(s)); w.Write((byte)0); }

        static void Write(BinaryWriter w, E e)
        {
            // The child-list index is written only when Child is not negative, so top-level calls
            // omit it.
            w.Write(e.Type); if (e.Child >= 0) w.Write(e.Child); Z(w, e.Name); w.Write(1);
            foreach (object a in e.Args)
            {
                E call = a as E;
                // A nested call is written as argument kind 3 with an empty value and a flag of 1,
                // followed by the call itself; a literal is kind 0 with its text and a flag of 0.
                w.Write(call != null ? 3 : 0); Z(w, call != null ? "" : (string)a); w.Write(call != null ? 1 : 0);
                if (call != null) Write(w, call);
                w.Write(0);
            }
            w.Write(e.Kids.Length);
            foreach (E k in e.Kids) Write(w, k);
        }

        static E Set(string name, string v) { return new E { Name = "YDWESetAnyTypeLocalVariable", Args = new object[] { "integer", name, v } }; }
        static E Run(string trg) { return new E { Name = "YDWEExecuteTriggerMultiple", Args = new object[] { trg } }; }
        /// <summary>
        /// Builds an if block whose condition compares local name with v in child list 0, and whose
        /// then-actions go in child list 1.
        /// </summary>
        static E If(string name, string v, params E[] then)
        {
            E cond = new E { Type = 1, Child = 0, Name = "OperatorCompareInteger",
                Args = new object[] { new E { Type = 3, Name = "YDWEGetAnyTypeLocalVariable", Args = new object[] { name } }, "OperatorEqualENE", v } };
            // This changes the E objects passed in, so each action can sit in only one branch.
            foreach (E k in then) k.Child = 1;
            return new E { Name = "IfThenElseMultiple", Kids = new[] { cond }.Concat(then).ToArray() };
        }

        // 局部变量在顶层或分支里先设成字面值，之后「如果它等于…就运行触发器」的门槛已定，不再记
        [Fact]
        public void RunGateIsDroppedOnceTheLocalIsSet()
        {
            // The definitions live under the base directory, which the loader reads, and the whole
            // TriggerData tree is deleted in finally.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TriggerData"), extra = Path.Combine(dir, "ui", "extra");
            Directory.CreateDirectory(extra);
            const string arg = "[[.args]]\ntype = x\n";
            // Each [[.args]] block declares one argument, matching what the builders write: one
            // for running a trigger, three for setting a local, none for the if block.
            File.WriteAllText(Path.Combine(extra, "action.txt"), "[YDWEExecuteTriggerMultiple]\ntitle = \"运行触发器\"\n" + arg +
                "[YDWESetAnyTypeLocalVariable]\ntitle = \"设置局部变量\"\n" + arg + arg + arg + "[IfThenElseMultiple]\ntitle = \"如果\"\n");
            File.WriteAllText(Path.Combine(extra, "condition.txt"), "[OperatorCompareInteger]\ntitle = \"整数比较\"\n" + arg + arg + arg);
            File.WriteAllText(Path.Combine(extra, "call.txt"), "[YDWEGetAnyTypeLocalVariable]\ntitle = \"获取局部变量\"\n" + arg);
            string p = Path.Combine(Path.GetTempPath(), "wtgtest_" + Guid.NewGuid().ToString("N") + ".wtg");
            using (BinaryWriter w = new BinaryWriter(File.Create(p)))
            {
                // 头：WTG!、版本 7、0 个分类、变量区 2 与 0 个变量、1 个触发器；触发器：名字、说明、类型 / 启用 / wct / 关闭 / 运行 / 分类
                w.Write(Encoding.ASCII.GetBytes("WTG!")); w.Write(7); w.Write(0); w.Write(2); w.Write(0); w.Write(1);
                // Trigger named "T" with an empty description, followed by the six integers listed
                // above.
                Z(w, "T"); Z(w, ""); foreach (int v in new[] { 0, 1, 0, 0, 0, 0 }) w.Write(v);
                // Trace: x is set to 1 at top level, so running gg_trg_B under x==1 keeps no gate.
                // Inside the z==3 branch, y is set to 2 before the y==2 check, so gg_trg_C keeps
                // only the z gate.
                E[] acts = { Set("x", "1"), If("x", "1", Run("gg_trg_B")), If("z", "3", Set("y", "2"), If("y", "2", Run("gg_trg_C"))) };
                w.Write(acts.Length);
                foreach (E e in acts) Write(w, e);
            }
            try
            {
                WtgFile f = WtgLoader.Load(p);
                // The loader's error text becomes the failure message.
                Assert.True(f.Ok, f.Error);
                WtgCallSite[] sites = f.Triggers[0].CallSites.ToArray();
                Assert.Equal(new[] { "gg_trg_B", "gg_trg_C" }, sites.Select(s => s.CalleeVar));
                Assert.Empty(sites[0].Gates);                                                // 顶层设过 x
                Assert.Equal(new[] { "z" }, sites[1].Gates.Select(g => g.Param));            // 分支里设过 y，z 仍未知
            }
            finally { File.Delete(p); Directory.Delete(dir, true); }
        }
    }
}
