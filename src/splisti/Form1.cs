/*
 * Lists the programmes stored in programs.db, lets the user fetch fresh listings in the
 * background, and opens a detail dialog for the chosen row. On load it makes sure programs.db has
 * its programs table, then opens an in-memory SQLite connection that stays open for the form's
 * lifetime and fills the list from it. SetList copies programs.db into a number table on that
 * connection, and Form5 is given the same connection and the activated row's id. The fetch button
 * hands the configured channels to SPData.SetData on the worker thread. On completion the list is
 * rebuilt even if the fetch failed.
 */
using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.Windows.Forms;
using splisti.Properties;
using SPListUtility;

namespace splisti
{
    public class Form1 : Form
    {
        /// <summary>
        ///     必要なデザイナ変数です。
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Holds the number table that Form5 reads; open for the window's lifetime.
        /// </summary>
        private SQLiteConnection mem;
        private BorderPanel borderPanel;
        private ListView listView;
        private ColumnHeader columnStart;
        private ColumnHeader columnChannel;
        private ColumnHeader columnTitle;
        private ColumnHeader columnNumber;
        private Button buttonGet;
        private ProgressBar progressBar;
        private BackgroundWorker backgroundWorker;

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // programs.db is resolved against the current working directory. Creating the table
            // when it is missing lets SetList's ATTACH and SELECT run before any fetch has stored
            // data.
            using (var db = new SQLiteConnection("Data Source=programs.db"))
            {
                db.Open();
                using (var command = db.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE IF NOT EXISTS programs (id TEXT PRIMARY KEY, type TEXT, rawtitle TEXT, channel TEXT, title TEXT, number TEXT, summary TEXT, start INTEGER, end INTEGER, genre INTEGER, subgenre INTEGER)";
                    command.ExecuteNonQuery();
                }
            }
            // A ":memory:" database lives only as long as this connection, so mem stays open until
            // Dispose. Closing it earlier would drop the number table that Form5 reads.
            mem = new SQLiteConnection("Data Source=:memory:");
            mem.Open();
            SetList();
        }

        /// <summary>
        /// Rebuilds the number table from programs.db and lists its programmes by start time.
        /// </summary>
        private void SetList()
        {
            using (var command = mem.CreateCommand())
            {
                // Dropping and recreating the table makes each call replace the rows rather than
                // add to them. The channel column is copied as cnum, and the type column is left
                // out.
                command.CommandText = "DROP TABLE IF EXISTS number; CREATE TABLE number (id TEXT, cnum TEXT, rawtitle TEXT, title TEXT, number TEXT, summary TEXT, start INTEGER, end INTEGER, genre INTEGER, subgenre INTEGER); ATTACH DATABASE 'programs.db' AS db; INSERT INTO number SELECT id, channel, rawtitle, title, number, summary, start, end, genre, subgenre FROM db.programs; DETACH DATABASE db";
                command.ExecuteNonQuery();
                // Start holds DateTime ticks, so ordering by start is chronological, and rows at
                // the same minute fall back to channel order.
                command.CommandText = "SELECT * FROM number ORDER BY start, cnum";
                listView.Items.Clear();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // For example, the ticks of 2026-12-14 20:00 show as "12/14 20:00".
                        var start = new DateTime((long)reader["start"]);
                        // The id becomes the item's Name, which listView_ItemActivate passes to
                        // Form5 and which Items[id] looks up. Sub items follow the column order:
                        // channel, title, number.
                        var item = listView.Items.Add((string)reader["id"], start.ToString("MM/dd HH:mm"), "");
                        item.SubItems.Add((string)reader["cnum"]);
                        item.SubItems.Add((string)reader["title"]);
                        item.SubItems.Add((string)reader["number"]);
                    }
                }
            }
        }

        private void listView_ItemActivate(object sender, EventArgs e)
        {
            // MultiSelect is off, so SelectedItems[0] is the activated row. Form5 shares mem
            // instead of opening its own database.
            using (var form = new Form5(mem, listView.SelectedItems[0].Name))
            {
                form.ShowDialog(this);
            }
        }

        private void buttonGet_Click(object sender, EventArgs e)
        {
            // Disabling the button keeps RunWorkerAsync from being called while the worker is
            // busy, which would throw. RunWorkerCompleted re-enables it.
            buttonGet.Enabled = false;
            progressBar.Value = 0;
            // One step per comma-separated channel, so the default "718,309,729" gives a Maximum
            // of 3.
            progressBar.Maximum = Settings.Default.Channel.Split(',').Length;
            backgroundWorker.RunWorkerAsync(Settings.Default.Channel);
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. Any exception thrown here reaches RunWorkerCompleted as
            // e.Error.
            SPData.SetData((BackgroundWorker)sender, (string)e.Argument);
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Increment adds the reported value rather than setting the bar to it.
            progressBar.Increment(e.ProgressPercentage);
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The list is refreshed after an error too, so channels stored before the failure
            // still appear.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            SetList();
            buttonGet.Enabled = true;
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
            // Disposing mem discards the in-memory number table along with the connection.
            if (disposing && mem != null)
            {
                mem.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        ///     デザイナ サポートに必要なメソッドです。このメソッドの内容を
        ///     コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.borderPanel = new splisti.BorderPanel();
            this.listView = new System.Windows.Forms.ListView();
            this.columnStart = new System.Windows.Forms.ColumnHeader();
            this.columnChannel = new System.Windows.Forms.ColumnHeader();
            this.columnTitle = new System.Windows.Forms.ColumnHeader();
            this.columnNumber = new System.Windows.Forms.ColumnHeader();
            this.buttonGet = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.borderPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // borderPanel
            // 
            this.borderPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.borderPanel.Controls.Add(this.listView);
            this.borderPanel.Location = new System.Drawing.Point(12, 12);
            this.borderPanel.Name = "borderPanel";
            this.borderPanel.Size = new System.Drawing.Size(600, 380);
            this.borderPanel.TabIndex = 0;
            // 
            // listView
            // 
            this.listView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnStart,
            this.columnChannel,
            this.columnTitle,
            this.columnNumber});
            this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView.FullRowSelect = true;
            this.listView.HideSelection = false;
            this.listView.MultiSelect = false;
            this.listView.Name = "listView";
            this.listView.TabIndex = 0;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = System.Windows.Forms.View.Details;
            this.listView.ItemActivate += new System.EventHandler(this.listView_ItemActivate);
            // 
            // columnStart
            // 
            this.columnStart.Text = "開始日時";
            this.columnStart.Width = 100;
            // 
            // columnChannel
            // 
            this.columnChannel.Text = "チャンネル";
            this.columnChannel.Width = 70;
            // 
            // columnTitle
            // 
            this.columnTitle.Text = "タイトル";
            this.columnTitle.Width = 330;
            // 
            // columnNumber
            // 
            this.columnNumber.Text = "番号";
            this.columnNumber.Width = 80;
            // 
            // buttonGet
            // 
            this.buttonGet.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonGet.Location = new System.Drawing.Point(12, 403);
            this.buttonGet.Name = "buttonGet";
            this.buttonGet.Size = new System.Drawing.Size(110, 25);
            this.buttonGet.TabIndex = 1;
            this.buttonGet.Text = "番組表取得";
            this.buttonGet.UseVisualStyleBackColor = true;
            this.buttonGet.Click += new System.EventHandler(this.buttonGet_Click);
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(132, 405);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(480, 21);
            this.progressBar.TabIndex = 2;
            // 
            // backgroundWorker
            // 
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
            this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 440);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.buttonGet);
            this.Controls.Add(this.borderPanel);
            this.Name = "Form1";
            this.Text = "番組表";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.borderPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
