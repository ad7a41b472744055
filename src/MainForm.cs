/*
 * Builds a window of control rows where the user opens a motion file or a text pose list, chooses
 * the frames an operation acts on, runs smoothing, thinning or a speed change, and saves. The
 * file's extension decides which object holds the data: a FilterVMD for .vmd files and a Filter
 * for all other files. The same flag later picks the save format. Every operation button goes
 * through Run, which sets the frame scope on the FilterVMD, calls the operation and reports the
 * result in a message box.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MMDMotionFilter
{
    /// <summary>
    /// Main window: opens a motion file or a text pose list, runs each operation on the frames in
    /// scope and saves the result.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Holds the loaded motion and the frame scope that Run sets; every operation button works
        /// on this object.
        /// </summary>
        FilterVMD m_filterVMD = new FilterVMD();
        Filter m_filter = new Filter();
        /// <summary>
        /// Set on each Open from the chosen file's extension, whether or not the load succeeds, and
        /// read by Save to pick the object and file type; false until a file is opened.
        /// </summary>
        bool m_isVMD;
        Label m_fileLabel = MakeLabel("");
        TextBox m_scopeBox = new TextBox();
        CheckBox m_allCheck = new CheckBox();
        FlowLayoutPanel m_rows = new FlowLayoutPanel();

        public MainForm()
        {
            Text = "MMDMotionFilter";
            ClientSize = new System.Drawing.Size(600, 290);
            m_rows.Dock = DockStyle.Fill;
            m_rows.FlowDirection = FlowDirection.TopDown;
            Controls.Add(m_rows);

            m_scopeBox.Width = 200;
            m_allCheck.Text = "全フレーム";
            ComboBox smoothBox = new ComboBox();
            smoothBox.DropDownStyle = ComboBoxStyle.DropDownList;
            smoothBox.Items.AddRange(new object[] { FilterVMD.FilterMethod.MEAN, FilterVMD.FilterMethod.WEIGHT_MEAN, FilterVMD.FilterMethod.MEDIAN });
            smoothBox.SelectedIndex = 0;
            NumericUpDown smoothSize = MakeNumber(1, 999, 0, 5);
            NumericUpDown interval = MakeNumber(1, 999, 0, 2);
            // Arguments are minimum, maximum, decimal places and start value; the lambdas below
            // capture the controls, so each value is read only when its button is clicked.
            NumericUpDown posThreshold = MakeNumber(0, 1000, 3, 0.1m);
            NumericUpDown angleThreshold = MakeNumber(0, 10, 3, 0.1m);
            NumericUpDown posRate = MakeNumber(0, 1, 2, 0.5m);
            NumericUpDown angleRate = MakeNumber(0, 1, 2, 0.5m);
            NumericUpDown speed = MakeNumber(0.01m, 100, 2, 1);

            AddRow(MakeButton("開く", Open), m_fileLabel);
            AddRow(MakeLabel("フレーム (例: 0-100,150)"), m_scopeBox, m_allCheck);
            AddRow(MakeLabel("平滑化"), smoothBox, MakeLabel("窓サイズ"), smoothSize,
                MakeButton("実行", delegate { Run(() => m_filterVMD.filtering((FilterVMD.FilterMethod)smoothBox.SelectedItem, (int)smoothSize.Value)); }));
            AddRow(MakeLabel("間引き(単純)  間隔"), interval,
                MakeButton("実行", delegate { Run(() => m_filterVMD.sliming(FilterVMD.FilterMethod.SLIM_SIMPLE, new double[] { (double)interval.Value })); }));
            AddRow(MakeLabel("間引き(極値)  位置の閾値"), posThreshold, MakeLabel("角度の閾値"), angleThreshold,
                MakeButton("実行", delegate { Run(() => m_filterVMD.sliming(FilterVMD.FilterMethod.SLIM_EXTREMUM, new double[] { (double)posThreshold.Value, (double)angleThreshold.Value })); }));
            AddRow(MakeLabel("間引き(自動)  位置の割合"), posRate, MakeLabel("角度の割合"), angleRate,
                MakeButton("実行", delegate { Run(() => m_filterVMD.sliming(FilterVMD.FilterMethod.SLIM_EXTREMUM_AUTO, new double[] { (double)posRate.Value, (double)angleRate.Value })); }));
            AddRow(MakeLabel("速度  倍率"), speed,
                MakeButton("実行", delegate { Run(() => m_filterVMD.setSpeed((double)speed.Value) && m_filterVMD.changeSpeed()); }));
            AddRow(MakeButton("保存", Save));
        }

        /*
         * ファイルを開く
         */
        void Open(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "モーション・ポーズリスト (*.vmd;*.csv;*.txt)|*.vmd;*.csv;*.txt";
            if (dialog.ShowDialog() != DialogResult.OK) return;

            bool loaded;
            // The match ignores case, so .VMD counts too; .csv, .txt and any other name go to the
            // pose-list branch.
            m_isVMD = dialog.FileName.EndsWith(".vmd", StringComparison.OrdinalIgnoreCase);
            if (m_isVMD)
            {
                m_filterVMD.clear();
                loaded = m_filterVMD.loadByFile(dialog.FileName);
                // Only the motion branch reports a failed load; a failed pose list just leaves the
                // label empty.
                if (!loaded) MessageBox.Show("ファイルを開けませんでした");
            }
            else
            {
                m_filter.clear();
                loaded = m_filter.loadByFile(new StreamReader(dialog.FileName, Encoding.GetEncoding("shift_jis")));
            }
            m_fileLabel.Text = loaded ? dialog.FileName : "";
        }

        /*
         * フレームの範囲を設定してから処理する
         */
        void Run(Func<bool> operation)
        {
            // With the all-frames box ticked the text box is ignored; otherwise its text, such as
            // 0-100,150, is parsed by setKeyScope.
            bool scoped = m_allCheck.Checked ? m_filterVMD.setKeyScopeAllTrue() : m_filterVMD.setKeyScope(m_scopeBox.Text);
            if (!scoped)
            {
                MessageBox.Show("フレームの指定が正しくありません");
                return;
            }
            MessageBox.Show(operation() ? "処理が完了しました" : "処理できませんでした");
        }

        /*
         * ファイルを保存する
         */
        void Save(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = m_isVMD ? "モーション (*.vmd)|*.vmd" : "ポーズリスト (*.csv;*.txt)|*.csv;*.txt";
            if (dialog.ShowDialog() != DialogResult.OK) return;

            bool saved = m_isVMD ? m_filterVMD.toFile(dialog.FileName)
                : m_filter.toFile(new StreamWriter(dialog.FileName, false, Encoding.GetEncoding("shift_jis")));
            MessageBox.Show(saved ? "保存しました" : "保存できませんでした");
        }

        void AddRow(params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = true;
            // Each row is its own auto-sized panel inside the top-down m_rows, so one call lays
            // out one line of controls.
            row.Controls.AddRange(controls);
            m_rows.Controls.Add(row);
        }

        static Label MakeLabel(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Margin = new Padding(3, 7, 3, 0);
            return label;
        }

        static Button MakeButton(string text, EventHandler onClick)
        {
            Button button = new Button();
            button.Text = text;
            button.Click += onClick;
            return button;
        }

        static NumericUpDown MakeNumber(decimal min, decimal max, int decimalPlaces, decimal value)
        {
            NumericUpDown number = new NumericUpDown();
            // Minimum and Maximum are set before Value because NumericUpDown throws when Value
            // falls outside its current range.
            number.Minimum = min;
            number.Maximum = max;
            number.DecimalPlaces = decimalPlaces;
            // Whole-number boxes step by 1 and decimal boxes by 0.1, so the two-place rate boxes
            // step 0.5, 0.6 and so on.
            number.Increment = decimalPlaces == 0 ? 1 : 0.1m;
            number.Value = value;
            number.Width = 70;
            return number;
        }
    }
}
