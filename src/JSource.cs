using System;
using System.IO;
using System.Text;

namespace War3MapCheck
{
    /// <summary>
    /// 一张待分析的图：war3map.j（脚本）、war3map.wtg/wct 路径与能力对象表。
    /// 裸脚本文件直接读入；图包先解到一个临时目录，再从那里读 .j 与物编。
    /// </summary>
    internal class JSource
    {
        public string Path = "";            // 原始输入路径
        public string JText = "";           // .j 文件原文
        public string[] Lines = new string[0];
        public string SourceKind = "";      // 说明它从哪来
        public string Note = "";            // 附加说明（警告等）
        public string WtgPath = "";         // 解出的 .wtg/.wct 路径（可能为空）
        public string WorkDir = "";         // 解包工作目录（临时，可清理）
        public bool Encrypted = false;      // 脚本被加密器换掉了
        public ObjTable Obj;                // 能力对象表（没有则为 null）

        public static JSource Load(string path)
        {
            var s = new JSource { Path = path };
            string ext = (System.IO.Path.GetExtension(path) ?? "").ToLowerInvariant();
            if (ext == ".j" || ext == ".txt" || ext == ".pld" || ext == ".wct")
            {   // 裸脚本：没有界面树，也不知道物编名
                s.JText = Program.ReadSmart(path);
                s.SourceKind = "脚本文件";
                s.Finish();
                return s;
            }
            // 图包（含 .w3x / 压过的无源码图）
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "JTrans_" + Math.Abs(path.GetHashCode()).ToString("x8"));
            try { System.IO.Directory.CreateDirectory(dir); } catch { }
            s.WorkDir = dir;
            MapPackResult r;
            try { r = MapPack.Import(path, dir, true); }
            catch (System.Exception e) { s.SourceKind = "地图包"; s.Note = "解包失败：" + e.Message; return s; }
            s.SourceKind = string.IsNullOrEmpty(r.SrcKind) ? "地图包" : r.SrcKind;
            if (r.Notes != null && r.Notes.Length > 0) s.Note = string.Join("；", r.Notes);
            if (!r.Ok || string.IsNullOrEmpty(r.JPath) || !System.IO.File.Exists(r.JPath))
            {
                s.Note = (string.IsNullOrEmpty(r.Error) ? "包内找不到 war3map.j" : r.Error) + (s.Note.Length > 0 ? "（" + s.Note + "）" : "");
                return s;
            }
            byte[] jb = System.IO.File.ReadAllBytes(r.JPath);
            string txt;
            try { txt = new System.Text.UTF8Encoding(false, true).GetString(jb); }
            catch { txt = System.Text.Encoding.GetEncoding(936).GetString(jb); }
            s.JText = txt;
            s.WtgPath = r.WtgPath;
            s.Obj = r.Obj;
            if (jb.Length < 512 || txt.IndexOf("GENERATED WITH KKWE DO NOT EDIT", StringComparison.Ordinal) >= 0)
            {
                s.Encrypted = true;
                s.Note = "这张图的脚本是「KKWE 开发者平台 · 加密地图」加密的（war3map.j 只剩 " + jb.Length + " 字节的壳，真身在 kkmap.jc）。当前版本读不了；"
                       + "若这张图还有 war3map.wtg，可用 KKWE 打开后另存一次换取明文脚本。";
            }
            s.Finish();
            return s;
        }

        void Finish()
        {
            if (string.IsNullOrEmpty(JText)) { Lines = new string[0]; return; }
            Lines = JText.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        }

        /// <summary>能力代码 → 物编名；查不到时原样返回代码</summary>
        public string AbilityName(string code)
        {
            if (Obj == null || string.IsNullOrEmpty(code)) return code;
            try { string r = Obj.NameOf(code); return string.IsNullOrEmpty(r) ? code : r; }
            catch { return code; }
        }
    }
}
