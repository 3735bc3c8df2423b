/*
 * Shows a reservation dialog for one broadcast row of the SQLite table "number", found by an id
 * whose first three characters are used as the channel key. On load, SetTitle fills the title list
 * with the distinct raw titles that share the row's channel and title. SetReserveDate then fills
 * the air-time list with the rows that share channel, title and number, and records each row's id
 * in dict under its display text. bFirst stops the title-change handler from rebuilding the
 * air-time list during that setup. Later, a title change rebuilds the air times and genre fields,
 * and an air-time change loads the summary. Reserve writes the chosen slot to a Shift-JIS
 * program-info file in the temp folder and opens it with its registered application; the other
 * button opens a web schedule page built from the selected row id.
 */
#region

#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using splisti.Properties;

#endregion

namespace splisti
{
    /// <summary>
    /// Built with the caller's open connection and a row id; all data comes from queries on that
    /// connection.
    /// </summary>
    public class Form5 : Form
    {
        /// <summary>
        ///     必要なデザイナ変数です。
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Supplied by the caller; this form only creates commands on it, and its Dispose does not
        /// dispose it.
        /// </summary>
        private SQLiteConnection mem;
        private Button buttonCancel;
        private Button buttonReserve;
        private Label labelTitle;
        private Label labelOnAir;
        private ComboBox comboBoxOnAir;
        private Label labelSummary;
        private TextBox textBoxSummary;
        private TabPage tabPage1;
        private TabControl tabControl;
        private HelpProvider helpProvider;
        private ComboBox comboBoxTitle;
        private Button buttonOukoku;
        /// <summary>
        /// Maps each air-time display string to its row id, so a selection can be turned back into
        /// a row. Two rows with identical display text share one key, and the later row's id wins,
        /// though both strings are added to the combo.
        /// </summary>
        private Dictionary<string, string> dict = new Dictionary<string, string>();
        /// <summary>
        /// True until Load has filled both lists. While true, the title-change handler does
        /// nothing.
        /// </summary>
        private bool bFirst = true;

        // 情報
        private string id;
        /// <summary>
        /// Channel key used in the cnum filters and written after "SPTV" in the station header.
        /// </summary>
        private string ch;
        /// <summary>
        /// Written into the file's genre line. Set first from the opened row, then from the first
        /// row of each title change.
        /// </summary>
        private string genre;
        private string subgenre;

        public Form5(SQLiteConnection _mem, string _id)
        {
            InitializeComponent();
            mem = _mem;
            id = _id;
            // Needs an id of at least three characters; an id of "0123456" gives "012".
            ch = id.Substring(0, 3);
        }

        private void Form5_Load(object sender, EventArgs e)
        {
            // Attached here, before SetTitle, so the index set in SetReserveDate fires the summary
            // load and the box is filled on open.
            comboBoxTitle.SelectedIndexChanged += comboBoxTitle_SelectedIndexChanged;
            comboBoxOnAir.SelectedIndexChanged += comboBoxOnAir_SelectedIndexChanged;
            SetTitle();
            SetReserveDate();
            // Cleared only after both lists are built, so later title choices rebuild the air-time
            // list.
            bFirst = false;
            if (Settings.Default.IsLargeFont)
            {
                comboBoxTitle.Font = textBoxSummary.Font = comboBoxOnAir.Font = new Font("MS UI Gothic", 14.25f, FontStyle.Regular, GraphicsUnit.Point, 128);
                buttonReserve.Font = buttonCancel.Font = buttonOukoku.Font = new Font("MS UI Gothic", 12, FontStyle.Regular, GraphicsUnit.Point, 128);
            }
            if (Settings.Default.IsHighContrast)
            {
                BackColor = tabPage1.BackColor = Color.Black;
                comboBoxTitle.BackColor = textBoxSummary.BackColor = comboBoxOnAir.BackColor = buttonReserve.BackColor = buttonCancel.BackColor = buttonOukoku.BackColor = Color.Black;
                comboBoxTitle.ForeColor = textBoxSummary.ForeColor = comboBoxOnAir.ForeColor = buttonReserve.ForeColor = buttonCancel.ForeColor = buttonOukoku.ForeColor = Color.Yellow;
                labelTitle.ForeColor = labelOnAir.ForeColor = labelSummary.ForeColor = Color.LightGray;
            }
        }

        /// <summary>
        /// Fires on each air-time selection, including the ones set in code.
        /// </summary>
        private void comboBoxOnAir_SelectedIndexChanged(object sender, EventArgs e)
        {
            textBoxSummary.Text = GetSummary();
        }

        /// <summary>
        /// Looks up the selected display text in dict and reads the summary of the first matching
        /// row. The combo is a drop-down list, so its text is always one of the keys added
        /// alongside the items.
        /// </summary>
        private string GetSummary()
        {
            using (var command = mem.CreateCommand())
            {
                command.Parameters.Clear();
                command.CommandText = "SELECT * FROM number WHERE id = $id";
                command.Parameters.AddWithValue("$id", dict[comboBoxOnAir.Text]);
                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    return (string)reader["summary"];
                }
            }
        }

        /// <summary>
        /// Rebuilds the air-time list from every row on this channel with the chosen raw title,
        /// ordered by start time.
        /// </summary>
        private void comboBoxTitle_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!bFirst)
            {
                using (var command = mem.CreateCommand())
                {
                    command.Parameters.Clear();
                    command.CommandText = "SELECT * FROM number WHERE cnum = $cnum AND rawtitle = $rawtitle ORDER BY start";
                    command.Parameters.AddWithValue("$cnum", ch);
                    command.Parameters.AddWithValue("$rawtitle", comboBoxTitle.Text);
                    using (var reader = command.ExecuteReader())
                    {
                        comboBoxOnAir.Items.Clear();
                        // The first row is read here for genre and subgenre, and the do-while
                        // keeps that same row as the first list item.
                        reader.Read();
                        genre = reader["genre"].ToString();
                        subgenre = reader["subgenre"].ToString();
                        dict.Clear();
                        do
                        {
                            // start and end are stored as DateTime ticks. The display pads year to
                            // four digits and the other parts to two, so 9:05 shows as "09時05分".
                            // The end time shows only hour and minute.
                            var start = new DateTime((long)reader["start"]);
                            var end = new DateTime((long)reader["end"]);
                            var weekday = GetWeekDay(start);
                            var itemname = string.Format("{0:D4}年{1:D2}月{2:D2}日({3}) {4:D2}時{5:D2}分～{6:D2}時{7:D2}分", start.Year, start.Month, start.Day, weekday, start.Hour, start.Minute, end.Hour, end.Minute);
                            dict[itemname] = (string)reader["id"];
                            comboBoxOnAir.Items.Add(itemname);
                        } while (reader.Read());
                    }
                }
                // Selects the earliest showing, which fires the summary load.
                comboBoxOnAir.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns the one-kanji weekday for the parenthesised part of the display text. All seven
        /// days are covered, so the empty default is never returned.
        /// </summary>
        private string GetWeekDay(DateTime start)
        {
            var weekday = "";
            switch (start.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    weekday = "日";
                    break;
                case DayOfWeek.Monday:
                    weekday = "月";
                    break;
                case DayOfWeek.Tuesday:
                    weekday = "火";
                    break;
                case DayOfWeek.Wednesday:
                    weekday = "水";
                    break;
                case DayOfWeek.Thursday:
                    weekday = "木";
                    break;
                case DayOfWeek.Friday:
                    weekday = "金";
                    break;
                case DayOfWeek.Saturday:
                    weekday = "土";
                    break;
            }
            return weekday;
        }

        /// <summary>
        /// Reads the opened row, then lists every row with the same cnum and title. Each distinct
        /// rawtitle is added once, and the opened row's rawtitle becomes the selection.
        /// </summary>
        private void SetTitle()
        {
            var selectIndex = 0;
            var num = 0;
            using (var command = mem.CreateCommand())
            {
                command.CommandText = "SELECT * FROM number WHERE id = $id";
                command.Parameters.AddWithValue("$id", id);

                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    genre = reader["genre"].ToString();
                    subgenre = reader["subgenre"].ToString();
                    using (var command1 = mem.CreateCommand())
                    {
                        command1.Parameters.Clear();
                        command1.CommandText = "SELECT * FROM number WHERE cnum = $cnum AND title = $title ORDER BY start";
                        command1.Parameters.AddWithValue("$cnum", reader["cnum"]);
                        command1.Parameters.AddWithValue("$title", reader["title"]);
                        using (SQLiteDataReader reader1 = command1.ExecuteReader())
                        {
                            comboBoxTitle.Items.Clear();
                            while (reader1.Read())
                            {
                                // num counts only added entries, so selectIndex matches the combo
                                // index. Raw titles A, B, A, C with the current row B give items
                                // A, B, C and index 1.
                                if (comboBoxTitle.FindStringExact((string)reader1["rawtitle"]) == -1)
                                {
                                    comboBoxTitle.Items.Add((string)reader1["rawtitle"]);
                                    if ((string)reader["rawtitle"] == (string)reader1["rawtitle"])
                                        selectIndex = num;
                                    num++;
                                }
                            }
                        }
                    }
                }
            }
            // Changing the selection fires the title handler, which skips because bFirst is still
            // true.
            comboBoxTitle.SelectedIndex = selectIndex;
        }

        /// <summary>
        /// Lists every row on this channel with the opened row's title and number, ordered by
        /// start. It selects the one whose start equals the opened row's start; if several match,
        /// the last one wins.
        /// </summary>
        private void SetReserveDate()
        {
            var num = 0;
            var selectIndex = 0;
            long start = 0;
            string title = "", number = "";
            using (var command = mem.CreateCommand())
            {
                command.CommandText = "SELECT * FROM number WHERE id = $id";
                command.Parameters.AddWithValue("$id", id);
                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    title = (string)reader["title"];
                    number = (string)reader["number"];
                    start = (long)reader["start"];
                }
                // The command is reused, so the old $id parameter is cleared before the second
                // query binds its own.
                command.Parameters.Clear();
                command.CommandText = "SELECT * FROM number WHERE cnum = $cnum AND title = $title AND number = $number ORDER BY start";
                command.Parameters.AddWithValue("$cnum", ch);
                command.Parameters.AddWithValue("$title", title);
                command.Parameters.AddWithValue("$number", number);
                using (var reader = command.ExecuteReader())
                {
                    dict.Clear();
                    while (reader.Read())
                    {
                        var _start = new DateTime((long)reader["start"]);
                        var _end = new DateTime((long)reader["end"]);
                        var weekday = GetWeekDay(_start);
                        var itemname = string.Format("{0:D4}年{1:D2}月{2:D2}日({3}) {4:D2}時{5:D2}分～{6:D2}時{7:D2}分", _start.Year, _start.Month, _start.Day, weekday, _start.Hour, _start.Minute, _end.Hour, _end.Minute);
                        dict[itemname] = (string)reader["id"];
                        comboBoxOnAir.Items.Add(itemname);
                        if (start == (long)reader["start"])
                            selectIndex = num;
                        num++;
                    }
                }
            }
            // Fires the air-time handler, which fills the summary for the selected showing.
            comboBoxOnAir.SelectedIndex = selectIndex;
        }

        /// <summary>
        ///     使用されているリソースに後処理を実行します。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        ///     デザイナ サポートに必要なメソッドです。このメソッドの内容を
        ///     コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form5));
            this.buttonReserve = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelOnAir = new System.Windows.Forms.Label();
            this.comboBoxOnAir = new System.Windows.Forms.ComboBox();
            this.labelSummary = new System.Windows.Forms.Label();
            this.textBoxSummary = new System.Windows.Forms.TextBox();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.comboBoxTitle = new System.Windows.Forms.ComboBox();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.helpProvider = new System.Windows.Forms.HelpProvider();
            this.buttonOukoku = new System.Windows.Forms.Button();
            this.tabPage1.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonReserve
            // 
            this.buttonReserve.Location = new System.Drawing.Point(318, 335);
            this.buttonReserve.Name = "button1";
            this.buttonReserve.Size = new System.Drawing.Size(87, 25);
            this.buttonReserve.TabIndex = 6;
            this.buttonReserve.Text = "予約";
            this.buttonReserve.UseVisualStyleBackColor = true;
            this.buttonReserve.Click += new System.EventHandler(this.buttonReserve_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(411, 335);
            this.buttonCancel.Name = "button2";
            this.buttonCancel.Size = new System.Drawing.Size(90, 25);
            this.buttonCancel.TabIndex = 7;
            this.buttonCancel.Text = "キャンセル";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Location = new System.Drawing.Point(17, 19);
            this.labelTitle.Name = "label1";
            this.labelTitle.Size = new System.Drawing.Size(40, 12);
            this.labelTitle.TabIndex = 0;
            this.labelTitle.Text = "タイトル";
            // 
            // labelOnAir
            // 
            this.labelOnAir.AutoSize = true;
            this.labelOnAir.Location = new System.Drawing.Point(17, 64);
            this.labelOnAir.Name = "label2";
            this.labelOnAir.Size = new System.Drawing.Size(53, 12);
            this.labelOnAir.TabIndex = 2;
            this.labelOnAir.Text = "予約日時";
            // 
            // comboBoxOnAir
            // 
            this.comboBoxOnAir.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxOnAir.FormattingEnabled = true;
            this.helpProvider.SetHelpString(this.comboBoxOnAir, "予約日時です。");
            this.comboBoxOnAir.Location = new System.Drawing.Point(19, 79);
            this.comboBoxOnAir.Name = "comboBoxOnAir";
            this.helpProvider.SetShowHelp(this.comboBoxOnAir, true);
            this.comboBoxOnAir.Size = new System.Drawing.Size(445, 20);
            this.comboBoxOnAir.TabIndex = 3;
            // 
            // labelSummary
            // 
            this.labelSummary.AutoSize = true;
            this.labelSummary.Location = new System.Drawing.Point(19, 110);
            this.labelSummary.Name = "label3";
            this.labelSummary.Size = new System.Drawing.Size(53, 12);
            this.labelSummary.TabIndex = 4;
            this.labelSummary.Text = "番組情報";
            // 
            // textBoxSummary
            // 
            this.helpProvider.SetHelpString(this.textBoxSummary, "番組の詳細情報です。");
            this.textBoxSummary.Location = new System.Drawing.Point(19, 124);
            this.textBoxSummary.Multiline = true;
            this.textBoxSummary.Name = "textBoxSummary";
            this.textBoxSummary.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.helpProvider.SetShowHelp(this.textBoxSummary, true);
            this.textBoxSummary.Size = new System.Drawing.Size(445, 141);
            this.textBoxSummary.TabIndex = 5;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.comboBoxTitle);
            this.tabPage1.Controls.Add(this.labelTitle);
            this.tabPage1.Controls.Add(this.textBoxSummary);
            this.tabPage1.Controls.Add(this.labelSummary);
            this.tabPage1.Controls.Add(this.labelOnAir);
            this.tabPage1.Controls.Add(this.comboBoxOnAir);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(484, 287);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "予約情報";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // comboBoxTitle
            // 
            this.comboBoxTitle.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTitle.FormattingEnabled = true;
            this.helpProvider.SetHelpString(this.comboBoxTitle, "番組のタイトルです。");
            this.comboBoxTitle.Location = new System.Drawing.Point(19, 33);
            this.comboBoxTitle.Name = "comboBoxTitle";
            this.helpProvider.SetShowHelp(this.comboBoxTitle, true);
            this.comboBoxTitle.Size = new System.Drawing.Size(445, 20);
            this.comboBoxTitle.TabIndex = 6;
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabPage1);
            this.tabControl.Location = new System.Drawing.Point(12, 12);
            this.tabControl.Name = "tabControl1";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(492, 313);
            this.tabControl.TabIndex = 8;
            // 
            // buttonOukoku
            // 
            this.buttonOukoku.Location = new System.Drawing.Point(12, 335);
            this.buttonOukoku.Name = "buttonReGet";
            this.buttonOukoku.Size = new System.Drawing.Size(124, 25);
            this.buttonOukoku.TabIndex = 9;
            this.buttonOukoku.Text = "テレビ王国へ";
            this.buttonOukoku.UseVisualStyleBackColor = true;
            this.buttonOukoku.Click += new System.EventHandler(this.buttonOukoku_Click);
            // 
            // Form5
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(516, 370);
            this.Controls.Add(this.buttonOukoku);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonReserve);
            this.HelpButton = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form5";
            this.Text = "iEPG予約";
            this.Load += new System.EventHandler(this.Form5_Load);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Turns the selected air-time text back into numbers, writes a program-info file and hands
        /// it to the shell.
        /// </summary>
        private void buttonReserve_Click(object sender, EventArgs e)
        {
            var tvpiFile = Path.GetTempPath() + "\\splisti.tvpi";
            // Every non-digit becomes a space, so the kanji, weekday and "～" disappear. Collapsing
            // the runs leaves seven fields: year, month, day, start hour, start minute, end hour,
            // end minute. "…09時05分～10時30分" ends in "09 05 10 30".
            var onair = Regex.Replace(comboBoxOnAir.Text, "[^0-9]", " ").Trim();
            onair = Regex.Replace(onair, " +", " ");

            var list = Regex.Split(onair, " ");
            var year = list[0];
            var month = list[1];
            var date = list[2];
            var start_h = list[3];
            var start_m = list[4];
            var end_h = list[5];
            var end_m = list[6];
            var title = comboBoxTitle.Text;
            // Square brackets become their full-width forms before the title goes into the header
            // line.
            title = title.Replace("[", "［").Replace("]", "］");

            var summary = textBoxSummary.Text;
            // The full-width tilde has a mapping in code page 932, so the wave dash survives the
            // Shift-JIS encoding.
            summary = summary.Replace("〜", "～"); // 波

            // Overwrites any earlier file and uses code page 932 to match the charset in the first
            // header line.
            using (var sw = new StreamWriter(tvpiFile, false, Encoding.GetEncoding(932)))
            {
                sw.WriteLine("Content-type: application/x-tv-program-info; charset=shift-jis");
                sw.WriteLine("version: 1");
                sw.WriteLine("station: SPTV" + ch);
                sw.WriteLine("year: " + year);
                sw.WriteLine("month: " + month);
                sw.WriteLine("date: " + date);
                sw.WriteLine("start: " + start_h + ":" + start_m);
                sw.WriteLine("end: " + end_h + ":" + end_m);
                sw.WriteLine("program-title: " + title);
                sw.WriteLine("genre: " + genre);
                sw.WriteLine("subgenre: " + subgenre);
                // The blank line ends the header block; everything after it is the free-text
                // summary.
                sw.WriteLine();
                sw.WriteLine(summary);
            }

            try
            {
                // Opens the file through its shell association. With no application registered for
                // the type, Win32Exception is thrown and reported instead.
                Process.Start(tvpiFile);
            }
            catch (Win32Exception)
            {
                MessageBox.Show("iEPG対応のアプリケーションが見つかりませんでした。", "エラー", MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
            // The dialog closes whether or not the launch succeeded.
            Close();
        }

        /// <summary>
        /// Opens a schedule page whose path is a fixed prefix followed by the selected row's id
        /// from dict.
        /// </summary>
        private void buttonOukoku_Click(object sender, EventArgs e)
        {
            string url;
            // The IsSPList setting chooses which of the two fixed prefixes is placed before the
            // id.
            if (Settings.Default.IsSPList)
                url = "http://tv.so-net.ne.jp/schedule/400" + dict[comboBoxOnAir.Text] + ".action";
            else
                url = "http://tv.so-net.ne.jp/schedule/500" + dict[comboBoxOnAir.Text] + ".action";
            Process.Start(url);
        }
    }
}
