/*
 * Main window that loads a map archive or script file, lists the triggers rebuilt from its script,
 * shows each one as Chinese pseudo-trigger text above the raw script, and asks an AI chat service
 * for plain-language explanations. Open resets every view, loads a JSource, and fills _all and
 * _funcs. FillList filters _all into _view, and list indexes point into _view rather than _all.
 * Single and batch AI requests run through Task.Run on snapshots of the fields, and they post
 * results back with BeginInvoke. The volatile _busy and _cancel flags are shared between the UI
 * thread and those workers. Exports write Markdown, HTML or TSV from _all with a UTF-8 byte order
 * mark.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace War3MapCheck
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Command-line arguments are held until the window is shown. At that point a first
        /// argument that does not start with "--" is opened as a file.
        /// </summary>
        private readonly string[] _startArgs;

        /// <summary>
        /// Delegates with an empty array, so _startArgs is never null.
        /// </summary>
        public MainForm() : this(new string[0]) { }
        public MainForm(string[] args)
        {
            // A null array becomes empty, so the Shown handler can test Length and index the first
            // element without a null check.
            _startArgs = args ?? new string[0];
            Text = "地图J翻译器"; Size = new System.Drawing.Size(1260, 820); MinimumSize = new System.Drawing.Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen; AllowDrop = true;
            Font = UiScale.F("Microsoft YaHei UI", 9f);
            // BuildUi creates every control that the drag, drop and Shown handlers below use
            // through Open and RefreshAiLabel.
            BuildUi();
            DragEnter += delegate (object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Only the first of several dropped files is opened; the rest are ignored.
            DragDrop += delegate (object s, DragEventArgs e) { var a = (string[])e.Data.GetData(DataFormats.FileDrop); if (a != null && a.Length > 0) Open(a[0]); };
            // RefreshAiLabel runs first because it reloads _cfg; otherwise the Ready test would
            // see the default new AiConfig(). When not ready, the settings dialog opens in prompt
            // mode before any start file is opened.
            Shown += delegate { RefreshAiLabel(); if (!_cfg.Ready) AskForApi(true); if (_startArgs.Length > 0 && !_startArgs[0].StartsWith("--")) Open(_startArgs[0]); };
        }

        // ==================== 界面 ====================
        private ToolStrip _bar;
        private ToolStripButton _btnOpen, _btnAi, _btnBatch, _btnExport, _btnSettings, _btnStop;
        private ToolStripDropDownButton _dropExport, _dropApi;
        private ToolStripLabel _lblAi;
        private StatusStrip _status; private ToolStripStatusLabel _st;
        private SplitContainer _split, _right;
        private TextBox _search; private ListBox _list;
        private TextBox _code; private TextBox _ai;

        /// <summary>
        /// AI, batch, export, search and list controls start disabled and are enabled by a
        /// successful Open. Stop stays hidden until SetBusy(true).
        /// </summary>
        private void BuildUi()
        {
            _bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new System.Drawing.Size(16, 16) };
            _btnOpen = new ToolStripButton("打开地图 / 脚本…") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            _btnOpen.Click += delegate { DoOpenDialog(); };
            _btnAi = new ToolStripButton("生成人话（当前）") { DisplayStyle = ToolStripItemDisplayStyle.Text, Enabled = false };
            _btnAi.Click += delegate { GenCurrent(); };
            _btnBatch = new ToolStripButton("批量生成…") { DisplayStyle = ToolStripItemDisplayStyle.Text, Enabled = false };
            _btnBatch.Click += delegate { GenBatch(); };
            _dropExport = new ToolStripDropDownButton("导出") { DisplayStyle = ToolStripItemDisplayStyle.Text, Enabled = false };
            _dropExport.DropDownItems.Add("中文伪触发器 · Markdown", null, delegate { Export("md"); });
            _dropExport.DropDownItems.Add("中文伪触发器 · HTML", null, delegate { Export("html"); });
            _dropExport.DropDownItems.Add("触发器索引 · TSV", null, delegate { Export("tsv"); });
            _btnStop = new ToolStripButton("停止") { DisplayStyle = ToolStripItemDisplayStyle.Text, Visible = false };
            // Stop only raises the flag. The batch worker reads it through the cancel callback it
            // gives Ai.Batch; a single GenCurrent request does not look at it.
            _btnStop.Click += delegate { _cancel = true; };
            _btnSettings = new ToolStripButton("设置 (AI 接口)") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            _btnSettings.Click += delegate { AskForApi(false); };
            _dropApi = new ToolStripDropDownButton("接口: …") { DisplayStyle = ToolStripItemDisplayStyle.Text };
            _lblAi = new ToolStripLabel("AI: …") { Alignment = ToolStripItemAlignment.Right };
            _bar.Items.AddRange(new ToolStripItem[] { _btnOpen, new ToolStripSeparator(), _btnAi, _btnBatch, _dropExport,
                new ToolStripSeparator(), _dropApi, _btnSettings, _btnStop, _lblAi });
            Controls.Add(_bar);

            _status = new StatusStrip();
            _st = new ToolStripStatusLabel("拖入 .w3x / war3map.j，或点左上「打开」");
            _status.Items.Add(_st);
            Controls.Add(_status);

            _split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 330 };
            _right = new SplitContainer { Dock = DockStyle.Fill, Orientation = System.Windows.Forms.Orientation.Horizontal, SplitterDistance = 430 };

            // 左：列表
            var left = new Panel { Dock = DockStyle.Fill };
            var ph = new Panel { Dock = DockStyle.Top, Height = 30 };
            ph.Controls.Add(new Label { Text = "搜索", Dock = DockStyle.Left, Width = 46, TextAlign = ContentAlignment.MiddleLeft });
            _search = new TextBox { Dock = DockStyle.Fill, Enabled = false };
            _search.TextChanged += delegate { FillList(); };
            // Pressing Down in the search box moves the selection and focus to the first filtered
            // trigger, but only if the list has items.
            _search.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Down && _list.Items.Count > 0) { _list.SelectedIndex = 0; _list.Focus(); } };
            ph.Controls.Add(_search);
            _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Enabled = false };
            // Clearing the list also fires this event with index -1, and ShowCurrent returns early
            // on that index.
            _list.SelectedIndexChanged += delegate { ShowCurrent(); };
            left.Controls.Add(_list); left.Controls.Add(ph);
            _split.Panel1.Controls.Add(left);

            // 右上：伪触发器全文；右下：AI 说明
            _code = NewBox(); _ai = NewBox();
            _right.Panel1.Controls.Add(WithLabel("中文伪触发器", _code));
            _right.Panel2.Controls.Add(WithLabel("AI 人话说明", _ai));
            _split.Panel2.Controls.Add(_right);
            // BringToFront puts the split at the front of the docking order, so it docks last and
            // fills whatever space the toolbar and status strip leave.
            Controls.Add(_split); _split.BringToFront();
        }

        /// <summary>
        /// Read-only, monospaced, unwrapped boxes with both scroll bars, so long script lines keep
        /// their layout.
        /// </summary>
        private static TextBox NewBox()
        {
            return new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                ReadOnly = true, BackColor = System.Drawing.Color.White, Font = UiScale.F("Consolas", 9.5f)
            };
        }
        private static Panel WithLabel(string title, Control body)
        {
            var p = new Panel { Dock = DockStyle.Fill };
            var lb = new Label { Text = "  " + title, Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft, BackColor = System.Drawing.Color.FromArgb(240, 240, 240) };
            // The Fill body is added before the Top label so that the label keeps its strip and
            // the body fills the rest.
            p.Controls.Add(body); p.Controls.Add(lb);
            return p;
        }

        /// <summary>
        /// Reloads the config from storage on every call and rebuilds the provider menu from
        /// Providers.All. The checked item is the one whose Name equals the current Provider, and
        /// each click goes to SwitchApi.
        /// </summary>
        private void RefreshAiLabel()
        {
            _cfg = AiConfig.Load();
            if (_cfg.Ready)
            {
                _lblAi.Text = "AI: " + _cfg.Provider + " / " + _cfg.Model + " ✔";
                _lblAi.ForeColor = System.Drawing.Color.SeaGreen;
            }
            else { _lblAi.Text = "AI: 未配置 ⚠ 点右边「设置」"; _lblAi.ForeColor = System.Drawing.Color.Firebrick; }

            // 接口切换菜单
            _dropApi.Text = "接口: " + (_cfg.Provider ?? "未选") + " ▾";
            _dropApi.DropDownItems.Clear();
            foreach (var p in Providers.All)
            {
                var it = new ToolStripMenuItem(p.Name) { Checked = (p.Name == _cfg.Provider) };
                // Each handler captures its own copy of the provider name.
                string name = p.Name;
                it.Click += delegate { SwitchApi(name); };
                _dropApi.DropDownItems.Add(it);
            }
            _dropApi.DropDownItems.Add(new ToolStripSeparator());
            _dropApi.DropDownItems.Add(new ToolStripMenuItem("打开设置页…", null, delegate { AskForApi(false); }));
        }

        /// <summary>
        /// Loads, switches, saves, then calls RefreshAiLabel, which reads the saved config back so
        /// that _cfg and the menu match. The status text reports the model, or a reminder to enter
        /// a key when the switched config is not Ready.
        /// </summary>
        private void SwitchApi(string name)
        {
            var c = AiConfig.Load();
            c.SwitchTo(name);
            c.Save();
            RefreshAiLabel();
            var p = Providers.Find(name);
            _st.Text = c.Ready ? ("已切到 " + p.Name + "（模型 " + c.Model + "）")
                               : ("已切到 " + p.Name + " —— 还没填 key，点「设置 (AI 接口)」补上");
        }

        /// <summary>
        /// prompt is true at startup and before generation. Only then does a cancelled dialog leave
        /// a hint that offline pseudo-triggers still work. _cfg is refreshed only when the dialog
        /// returns OK, so callers check _cfg.Ready again afterwards.
        /// </summary>
        private void AskForApi(bool prompt)
        {
            using (var f = new SettingsForm(AiConfig.Load(), prompt))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    RefreshAiLabel();
                    _st.Text = "接口已保存到 " + AiConfig.Path;
                }
                else if (prompt)
                    _st.Text = "没配 API —— 「生成人话」用不了，但「中文伪触发器」照样能看（离线算的）";
            }
        }

        private void DoOpenDialog()
        {
            using (var d = new OpenFileDialog())
            {
                d.Title = "选地图包 / 脚本文件";
                d.Filter = "魔兽地图 (*.w3x;*.w3m;*.w3n)|*.w3x;*.w3m;*.w3n|脚本 (*.j;*.txt)|*.j;*.txt|全部文件 (*.*)|*.*";
                if (d.ShowDialog(this) == DialogResult.OK) Open(d.FileName);
            }
        }

        // ==================== 打开并分析 ====================
        private JSource _src;
        /// <summary>
        /// volatile because the UI thread sets these flags while worker callbacks read them,
        /// _cancel in particular during a batch.
        /// </summary>
        private volatile bool _busy, _cancel;

        /// <summary>
        /// Buttons are disabled before the try block. Any early return (encrypted script, too few
        /// lines) or caught exception therefore leaves export and AI unavailable, while the header
        /// text and status still explain why.
        /// </summary>
        private void Open(string path)
        {
            Cursor = Cursors.WaitCursor; _st.Text = "正在解析 " + path + " …";
            _code.Text = ""; _ai.Text = ""; _list.Items.Clear(); _search.Enabled = false;
            // 旧图的触发器也清掉（换新对象，后台批量可能还拿着旧的）；读不出脚本时导出与批量不可用
            _all = new List<JTrigger>(); _funcs = new Dictionary<string, JFunc>();
            _btnAi.Enabled = _btnBatch.Enabled = _dropExport.Enabled = false;
            try
            {
                // _src is replaced even for an encrypted or empty script; nothing that reads it
                // can run until the buttons are enabled further down.
                var src = JSource.Load(path); _src = src;
                var head = "来源：" + src.SourceKind + "\r\n文件：" + path + "\r\n";
                if (!string.IsNullOrEmpty(src.Note)) head += "说明：" + src.Note + "\r\n";
                head += "脚本：" + src.Lines.Length + " 行";
                if (src.Obj != null) head += "，物编技能 " + src.Obj.Ability.Count + " 条";
                _code.Text = head + "\r\n";

                if (src.Encrypted)
                {
                    _code.Text += "\r\n>>> 这是 KKWE「加密地图」的产物，脚本读不出来 <<<\r\n" +
                                  "若这张图还带 war3map.wtg，用 KKWE 打开后另存一次即可换回明文脚本。";
                    _st.Text = "加密图，脚本读不了"; return;
                }
                // A script with fewer than five lines is treated as having nothing to analyse.
                if (src.Lines.Length < 5) { _st.Text = "没有可分析的脚本"; return; }

                _all = JFromCreate.Extract(src.Lines);
                _funcs = JFromCreate.FuncIndex(src.Lines);
                // Render keeps its context and source in static members set here. Every later
                // Render call depends on Open having run for the current file.
                Render.Ctx = Render.Detect(src.Lines); Render.Src = src;
                _btnAi.Enabled = _btnBatch.Enabled = _dropExport.Enabled = true; _search.Enabled = _list.Enabled = true;
                FillList();
                if (_list.Items.Count > 0) _list.SelectedIndex = 0;
                // Each Count call scans _all once. The status shows the total, then how many
                // triggers have any event, a non-empty condition line and a non-empty action line,
                // and Render.Ctx.Ht only when Ctx.Ok.
                _st.Text = string.Format("反推出 {0} 个触发器（事件 {1} / 条件 {2} / 动作 {3}）；局部变量表 {4}",
                    _all.Count, Count(delegate (JTrigger t) { return t.Events.Count > 0; }),
                    Count(delegate (JTrigger t) { return !string.IsNullOrEmpty(t.CondLine); }),
                    Count(delegate (JTrigger t) { return !string.IsNullOrEmpty(t.ActionLine); }),
                    Render.Ctx.Ok ? Render.Ctx.Ht : "（无）");
            }
            catch (Exception ex) { _code.Text = "出错：" + ex.Message; _st.Text = "出错：" + ex.Message; }
            finally { Cursor = Cursors.Default; }
        }
        /// <summary>
        /// Counts the triggers in _all that match the predicate; it returns 0 when _all is empty.
        /// </summary>
        private int Count(Func<JTrigger, bool> f) { int n = 0; foreach (var t in _all) if (f(t)) n++; return n; }

        /// <summary>
        /// _all holds every trigger from the script. _view is the filtered subset in list order, so
        /// list row i is always _view[i].
        /// </summary>
        private List<JTrigger> _all = new List<JTrigger>(), _view = new List<JTrigger>();
        private Dictionary<string, JFunc> _funcs = new Dictionary<string, JFunc>();

        /// <summary>
        /// A trigger is kept when its rendered title contains the trimmed query, ignoring case; an
        /// empty query keeps all. Row numbers count filtered rows. For example, if only the 3rd and
        /// 7th triggers match, they show as "1." and "2.". Titles are rendered again for every
        /// trigger on each keystroke.
        /// </summary>
        private void FillList()
        {
            string q = _search.Text.Trim();
            _view = new List<JTrigger>(); _list.BeginUpdate(); _list.Items.Clear();
            foreach (var t in _all)
            {
                string title = Render.Title(t, _funcs, _src);
                if (q.Length > 0 && title.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                _view.Add(t); _list.Items.Add((_list.Items.Count + 1) + ".  " + title);
            }
            _list.EndUpdate();
        }

        /// <summary>
        /// The range check covers the -1 index and any stale index. The AI box is cleared so an old
        /// explanation never sits under a different trigger.
        /// </summary>
        private void ShowCurrent()
        {
            int i = _list.SelectedIndex; if (i < 0 || i >= _view.Count) return;
            // The rendered pseudo-trigger comes first, then a divider, then the raw JASS for
            // comparison.
            _code.Text = Render.Trigger(_view[i], _funcs, _src, 0, true) + "\r\n—— 原始 JASS（对照）——\r\n" + Raw(_view[i]);
            _ai.Text = "";
        }

        /// <summary>
        /// Lists the variable and its line, then the event lines, the condition function body and
        /// the action function body, each trimmed and indented by two spaces.
        /// </summary>
        private string Raw(JTrigger t)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[变量] " + t.Var + "   第 " + t.Line + " 行");
            foreach (var e in t.Events) sb.AppendLine("  " + e);
            foreach (var l in JFromCreate.Body(_funcs, t.CondFunc)) sb.AppendLine("  " + l.Trim());
            foreach (var l in JFromCreate.Body(_funcs, t.ActionFunc)) sb.AppendLine("  " + l.Trim());
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when nothing is selected or the index falls outside _view.
        /// </summary>
        private JTrigger Current() { int i = _list.SelectedIndex; return i >= 0 && i < _view.Count ? _view[i] : null; }

        /// <summary>
        /// AI, batch and export become available again only when triggers exist. Open and Settings
        /// are locked while a request runs, and Stop is visible only then.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy; _btnOpen.Enabled = _btnSettings.Enabled = !busy;
            _btnAi.Enabled = _btnBatch.Enabled = !busy && _all.Count > 0;
            _dropExport.Enabled = !busy && _all.Count > 0;
            _btnStop.Visible = busy;
        }

        /// <summary>
        /// Starts as a default config and is replaced by RefreshAiLabel once the window is shown.
        /// </summary>
        private AiConfig _cfg = new AiConfig();
        private void GenCurrent()
        {
            if (_busy) return;
            var t = Current(); if (t == null) return;
            // AskForApi replaces _cfg only when the user saves, so Ready is tested again before
            // continuing.
            if (!_cfg.Ready) { AskForApi(true); if (!_cfg.Ready) return; }

            _ai.Text = "生成中…"; SetBusy(true);
            // Fields are copied into locals so the worker keeps the same source, function index
            // and config even if Open replaces the fields while it runs.
            var src = _src; var fs = _funcs; var cfg = _cfg; string mapName = Path.GetFileNameWithoutExtension(src.Path);
            Task.Run(delegate
            {
                string err;
                // A null result means failure, and err then carries the message shown to the user.
                string r = Ai.Chat(cfg, Ai.SystemPrompt(cfg),
                    Ai.BuildUser(mapName, t, fs, src), out err);
                // The result is posted back to the UI thread, which is the only place the text
                // boxes and buttons are touched.
                this.BeginInvoke(new Action(delegate
                {
                    _ai.Text = r ?? ("生成失败：" + err); SetBusy(false);
                    _st.Text = r != null ? "已生成" : "生成失败";
                }));
            });
        }

        /// <summary>
        /// Asks for scope and limit, then a target file, and only then starts the background batch.
        /// Cancelling either dialog starts nothing.
        /// </summary>
        private void GenBatch()
        {
            if (_busy) return;
            if (!_cfg.Ready) { AskForApi(true); if (!_cfg.Ready) return; }
            using (var f = new Form())
            {
                f.Text = "批量生成人话"; f.Size = new System.Drawing.Size(430, 220);
                f.StartPosition = FormStartPosition.CenterParent; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = f.MinimizeBox = false; f.Font = Font;
                var r1 = new RadioButton { Text = "只生成「涉及技能/物品」的触发器（推荐，快）", Location = new System.Drawing.Point(16, 16), Size = new System.Drawing.Size(390, 24), Checked = true };
                var r2 = new RadioButton { Text = "全部触发器（很慢，会产生大量请求）", Location = new System.Drawing.Point(16, 44), Size = new System.Drawing.Size(390, 24) };
                var num = new NumericUpDown { Location = new System.Drawing.Point(16, 84), Size = new System.Drawing.Size(90, 24), Minimum = 0, Maximum = 5000, Value = 50 };
                f.Controls.Add(new Label { Text = "最多生成", Location = new System.Drawing.Point(116, 87), Size = new System.Drawing.Size(70, 22) });
                f.Controls.Add(new Label { Text = "个（0 = 不限）", Location = new System.Drawing.Point(212, 87), Size = new System.Drawing.Size(100, 22) });
                f.Controls.Add(r1); f.Controls.Add(r2); f.Controls.Add(num);
                var ok = new Button { Text = "开始", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(230, 130), Size = new System.Drawing.Size(80, 28) };
                var cc = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(320, 130), Size = new System.Drawing.Size(80, 28) };
                f.Controls.Add(ok); f.Controls.Add(cc); f.AcceptButton = ok; f.CancelButton = cc;
                num.Value = 50;
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // A limit of 0 becomes -1 for Ai.Batch, so 0 means no limit; 50 is passed as 50.
                bool onlyAbil = r1.Checked; int maxCount = (int)num.Value; if (maxCount == 0) maxCount = -1;

                var sf = new SaveFileDialog { Title = "人话说明存到哪", Filter = "Markdown (*.md)|*.md", FileName = Program.LabelOf(_src.Path) + "_人话说明.md" };
                if (sf.ShowDialog(this) != DialogResult.OK) return;

                // _cancel is reset so that a Stop from an earlier run does not end this one at
                // once.
                _cancel = false; SetBusy(true); _ai.Text = "批量生成中…（可点「停止」）";
                var src = _src; var funcs = _funcs; var cfg = _cfg; var all = _all;
                string mapName = Path.GetFileNameWithoutExtension(src.Path);
                string outPath = sf.FileName;
                Task.Run(delegate
                {
                    // The progress callback swallows errors from BeginInvoke, for example after
                    // the form is closed, so the worker still finishes. The cancel callback reads
                    // the volatile _cancel on each call.
                    string md = Ai.Batch(cfg, src, all, funcs, mapName, onlyAbil, maxCount,
                        delegate (int d, int n, string title) { try { this.BeginInvoke(new Action(delegate { _st.Text = "生成中 " + d + "/" + n + "：" + title; })); } catch { } },
                        delegate { return _cancel; });
                    // A failed write is reported, and the generated text is shown so it is not lost.
                    string werr = null;
                    // UTF8Encoding(true) writes a byte order mark at the start of the file.
                    try { File.WriteAllText(outPath, md, new UTF8Encoding(true)); } catch (Exception ex) { werr = ex.Message; }
                    this.BeginInvoke(new Action(delegate
                    {
                        SetBusy(false);
                        if (werr != null) { _ai.Text = "写入失败：" + werr + "\r\n\r\n" + md; _st.Text = "批量生成完了，但没写进 " + outPath; return; }
                        // The count is the number of "\r\n## " headings: the pieces after splitting, less
                        // the head before the first one.
                        _ai.Text = "已写入：" + outPath + "\r\n（共 " + (md.Split(new[] { "\r\n## " }, StringSplitOptions.None).Length - 1) + " 个）";
                        _st.Text = "批量完成：" + outPath;
                    }));
                });
            }
        }

        // ==================== 导出 ====================
        private void Export(string kind)
        {
            // Exports every trigger in _all, not the search-filtered _view. The default file name
            // and filter follow kind, which is "md", "html" or "tsv".
            string label = Program.LabelOf(_src.Path);
            var sf = new SaveFileDialog();
            sf.FileName = label + (kind == "tsv" ? "_触发器索引.tsv" : "_中文触发器." + kind);
            sf.Filter = kind == "md" ? "Markdown (*.md)|*.md" : kind == "html" ? "网页 (*.html)|*.html" : "表格 (*.tsv)|*.tsv";
            if (sf.ShowDialog(this) != DialogResult.OK) return;
            var sb = new StringBuilder();
            if (kind == "tsv")
            {
                sb.AppendLine("编号\t行号\t变量\t事件\t条件\t动作");
                foreach (var t in _all)
                {
                    // Each TSV row holds the index, line, variable, events and conditions joined
                    // with " / ", and the number of actions returned by Render.Actions followed by
                    // "条".
                    var evs = Render.Events(t, _src); var cds = Render.Conditions(t, _funcs, _src);
                    sb.Append(t.Idx).Append('\t').Append(t.Line).Append('\t').Append(t.Var).Append('\t')
                      .Append(Cell(string.Join(" / ", evs.ToArray()))).Append('\t')
                      .Append(Cell(string.Join(" / ", cds.ToArray()))).Append('\t')
                      .Append(Cell(Render.Actions(t, _funcs, _src, 25).Count + " 条")).Append('\n');
                }
            }
            else
            {
                // Markdown uses one title heading per trigger, with its pseudo-trigger text inside
                // a code fence. The HTML export reuses this text.
                sb.AppendLine("# " + label + " · 中文伪触发器");
                sb.AppendLine(); sb.AppendLine("> 由「地图J翻译器」从 war3map.j 反推生成；共 " + _all.Count + " 个触发器。"); sb.AppendLine();
                foreach (var t in _all)
                {
                    sb.Append("## ").AppendLine(Render.Title(t, _funcs, _src));
                    sb.AppendLine(); sb.AppendLine("```");
                    sb.Append(Render.Trigger(t, _funcs, _src, 60, false));
                    sb.AppendLine("```"); sb.AppendLine();
                }
                if (kind == "html")
                {
                    string body = sb.ToString(); sb.Clear();
                    sb.AppendLine("<!doctype html><meta charset=\"utf-8\"><title>" + label + "</title>");
                    sb.AppendLine("<style>body{font-family:'Microsoft YaHei UI',sans-serif;max-width:1100px;margin:24px auto;line-height:1.6}" +
                        "pre{background:#f6f8fa;border:1px solid #ddd;border-radius:6px;padding:10px;overflow:auto}" +
                        "h2{border-bottom:1px solid #eee;padding-bottom:4px}</style>");
                    // "&" is replaced before "<". Otherwise the "&" inside each "&lt;" would be
                    // escaped a second time. The whole Markdown text is shown as one preformatted
                    // block.
                    sb.AppendLine("<pre>" + body.Replace("&", "&amp;").Replace("<", "&lt;") + "</pre>");
                }
            }
            try
            {
                // Written with a byte order mark. If the user agrees, Process.Start opens the file
                // with its associated program, and any failure there is ignored.
                File.WriteAllText(sf.FileName, sb.ToString(), new UTF8Encoding(true));
                _st.Text = "已导出：" + sf.FileName;
                if (MessageBox.Show(this, "已导出到：\r\n" + sf.FileName + "\r\n\r\n现在打开吗？", "导出完成",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    try { System.Diagnostics.Process.Start(sf.FileName); } catch { }
            }
            catch (Exception ex) { MessageBox.Show(this, "导出失败：" + ex.Message, "导出"); }
        }
        /// <summary>
        /// Turns null into an empty string and replaces tabs and line breaks with spaces, so a
        /// value cannot break a TSV column or row. For example, "a\tb\nc" becomes "a b c".
        /// </summary>
        private static string Cell(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }
    }
}
