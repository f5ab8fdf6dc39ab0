/*
 * Lets the user pick an AI service and edit its address, model, key, timeout and extra prompt in a
 * modal dialog, then test or save that configuration. The constructor lays out controls on a 96dpi
 * grid and fills them from the given config. ApplyPreset refills fields when the service changes.
 * Collect copies the fields back into the working config that both DoTest and DoSave use. Only
 * DoSave stores the config, sets Result and closes with OK; Cancel closes without calling Collect.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace War3MapCheck
{
    /// <summary>
    /// AI 接口设置窗口。
    /// 控件在运行时动态创建，坐标按 96dpi 基准书写，由 AutoScaleMode.Dpi 等比例放大。
    /// </summary>
    internal class SettingsForm : Form
    {
        private ComboBox _provider;
        private TextBox _base, _key, _model, _extra;
        private Label _hint;
        private NumericUpDown _timeout;
        private Button _test, _save, _cancel;
        private CheckBox _showKey;
        private Label _status;

        /// <summary>
        /// Working config that Collect and SwitchTo write into; the constructor points it at the
        /// same object passed in as cur (also held by Result), not at a copy.
        /// </summary>
        private AiConfig _work;
        public AiConfig Result = new AiConfig();

        /// <param name="cur">当前配置</param>
        /// <param name="promptMode">true = 第一次启动时弹出的「请先设置」提示</param>
        public SettingsForm(AiConfig cur, bool promptMode)
        {
            Result = cur;
            _work = cur;

            Text = promptMode ? "先设置一下 AI 接口（没填就跑不了「人话」）" : "设置 · AI 接口";
            // 用设计基准（96dpi）下的尺寸，AutoScaleMode.Dpi 会在运行时等比例放大
            Size = new Size(680, 500);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = UiScale.F("Microsoft YaHei UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;

            // 所有坐标都是 96dpi 基准下的设计值，Windows 会自动按比例放大
            int x = 16, y = 16, lw = 96, w = 500;

            Controls.Add(new Label { Text = "服务", Location = new Point(x, y + 3), Size = new Size(lw, 22) });
            _provider = new ComboBox { Location = new Point(x + lw, y), Size = new Size(240, 24),
                                       DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var p in Providers.All) _provider.Items.Add(p.Name);
            _provider.SelectedItem = Providers.Find(cur.Provider).Name;
            // The handler is attached only after the initial selection, so filling the list does
            // not run ApplyPreset(false) and overwrite the values loaded from cur.
            _provider.SelectedIndexChanged += (s, e) => ApplyPreset(false);
            Controls.Add(_provider);

            Controls.Add(new Label { Text = "⇨ 换服务会自动填下两项", Location = new Point(x + lw + 250, y + 3),
                                     Size = new Size(250, 22), ForeColor = Color.Gray });
            y += 34;

            Controls.Add(new Label { Text = "接口地址", Location = new Point(x, y + 3), Size = new Size(lw, 22) });
            _base = new TextBox { Location = new Point(x + lw, y), Size = new Size(w, 24), Text = cur.BaseUrl };
            Controls.Add(_base);
            y += 32;

            Controls.Add(new Label { Text = "模型", Location = new Point(x, y + 3), Size = new Size(lw, 22) });
            _model = new TextBox { Location = new Point(x + lw, y), Size = new Size(w, 24), Text = cur.Model };
            Controls.Add(_model);
            y += 32;

            Controls.Add(new Label { Text = "API Key", Location = new Point(x, y + 3), Size = new Size(lw, 22) });
            _key = new TextBox { Location = new Point(x + lw, y), Size = new Size(w - 96, 24),
                                 Text = cur.ApiKey, UseSystemPasswordChar = true };
            Controls.Add(_key);
            // The key box is w - 96 = 404 wide, so it ends at x + lw + 404, and the checkbox
            // starts at x + lw + 412, leaving an 8-pixel gap.
            _showKey = new CheckBox { Text = "显示", Location = new Point(x + lw + (w - 88), y + 3), Size = new Size(60, 22) };
            _showKey.CheckedChanged += (s, e) => _key.UseSystemPasswordChar = !_showKey.Checked;
            Controls.Add(_showKey);
            y += 30;

            _hint = new Label { Location = new Point(x + lw, y), Size = new Size(w, 20), ForeColor = Color.Gray };
            Controls.Add(_hint);
            y += 28;

            Controls.Add(new Label { Text = "超时(秒)", Location = new Point(x, y + 3), Size = new Size(lw, 22) });
            // The initializer sets Minimum and Maximum before Value; a cur.Timeout outside 10–900
            // makes the Value setter throw ArgumentOutOfRangeException.
            _timeout = new NumericUpDown { Location = new Point(x + lw, y), Size = new Size(90, 24),
                                           Minimum = 10, Maximum = 900, Value = cur.Timeout };
            Controls.Add(_timeout);
            y += 34;

            Controls.Add(new Label { Text = "额外提示", Location = new Point(x, y + 3), Size = new Size(lw, 22) });
            _extra = new TextBox { Location = new Point(x + lw, y), Size = new Size(w, 24), Text = cur.Extra };
            Controls.Add(_extra);
            Controls.Add(new Label { Text = "（可留空。例：这是《终末圣典》，按技能手册口吻写）",
                                     Location = new Point(x + lw, y + 30), Size = new Size(w, 20), ForeColor = Color.Gray });
            // Advancing by 100 keeps the button row clear of the gray example line placed at y +
            // 30 under the extra prompt box.
            y += 100;

            _test = new Button { Text = "测试连接", Location = new Point(x, y), Size = new Size(96, 30) };
            _test.Click += (s, e) => DoTest();
            Controls.Add(_test);

            _status = new Label { Location = new Point(x + 108, y + 6), Size = new Size(300, 22), ForeColor = Color.DimGray };
            Controls.Add(_status);

            _save = new Button { Text = "保存", Location = new Point(x + 420, y), Size = new Size(90, 30) };
            _save.Click += (s, e) => DoSave();
            Controls.Add(_save);

            _cancel = new Button { Text = "取消", Location = new Point(x + 520, y), Size = new Size(90, 30) };
            _cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(_cancel);

            // Enter runs DoSave and Esc runs the cancel handler.
            AcceptButton = _save;
            CancelButton = _cancel;

            ApplyPreset(true); // 首次按当前服务刷新提示
        }

        /// <summary>
        /// With onlyHint false and any service other than 自定义, SwitchTo loads that service into
        /// _work and its address, model and key replace what is in the boxes; 自定义 leaves the boxes
        /// alone. The hint is set in every case: 自定义 gets the URL-format note, the local preset the
        /// no-key note, and the rest their KeyHint.
        /// </summary>
        private void ApplyPreset(bool onlyHint)
        {
            var p = Providers.Find(_provider.SelectedItem as string);
            if (!onlyHint && p.Name != "自定义")
            {
                _work.SwitchTo(p.Name);
                _base.Text = _work.BaseUrl;
                _model.Text = _work.Model;
                _key.Text = _work.ApiKey;
            }
            _hint.Text = p.Name == "自定义" ? "自己填完整的 chat/completions 前缀地址，例如 https://xxx/v1"
                : p.Name == "本地 Ollama" ? "本地服务：不用 key，确认 Ollama 已在跑"
                : "key 申请地址：" + p.KeyHint;
        }

        /// <summary>
        /// Copies the trimmed box values into _work and returns that same object; with nothing
        /// selected the provider is stored as 自定义. The key is also filed under the provider name in
        /// Keys. The extra prompt is kept untrimmed.
        /// </summary>
        private AiConfig Collect()
        {
            _work.Provider = (_provider.SelectedItem as string) ?? "自定义";
            _work.BaseUrl = _base.Text.Trim();
            _work.ApiKey = _key.Text.Trim();
            _work.Model = _model.Text.Trim();
            _work.Timeout = (int)_timeout.Value;
            _work.Extra = _extra.Text;
            _work.Keys[_work.Provider] = _work.ApiKey;
            return _work;
        }

        /// <summary>
        /// Runs on the UI thread: the button is disabled and DoEvents lets the status text repaint
        /// before Ai.Test blocks. Every exit re-enables the button, and an empty address stops
        /// before any request.
        /// </summary>
        private void DoTest()
        {
            _test.Enabled = false;
            _status.ForeColor = Color.DimGray;
            _status.Text = "正在连接…";
            Application.DoEvents();
            var c = Collect();
            if (c.BaseUrl.Length == 0) { _status.ForeColor = Color.Firebrick; _status.Text = "先填接口地址"; _test.Enabled = true; return; }
            string info;
            var reply = Ai.Test(c, out info);
            _status.ForeColor = reply != null ? Color.SeaGreen : Color.Firebrick;
            // A reply longer than 60 characters is cut to its first 60 plus an ellipsis, so a
            // 100-character reply shows 60; a null reply shows the info text from Ai.Test.
            _status.Text = reply != null ? "✔ 可用，模型回了：" + (reply.Length > 60 ? reply.Substring(0, 60) + "…" : reply) : "✘ " + info;
            _test.Enabled = true;
        }

        /// <summary>
        /// A non-empty address is required; Result is set and the dialog closes with OK only after
        /// c.Save() returns.
        /// </summary>
        private void DoSave()
        {
            var c = Collect();
            if (c.BaseUrl.Length == 0)
            {
                MessageBox.Show(this, "接口地址不能为空。", "设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            c.Save();
            Result = c;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
