/*
 * UI tests that seed programs.db with four programmes on two channels, show Form1, and drive Form5
 * through the list view. They check the listing order, the title and airing choices, the
 * accessibility settings, and the programme file written on reserve.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using splisti.Properties;
using Xunit;

namespace splisti.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Ids are channel plus start time. The 22:00 row repeats the title and number of the 20:00
        /// row under a different raw title.
        /// </summary>
        private static Form1 ShowListed()
        {
            Db.Fresh();
            Db.Add("309", "202612142000", "NCIS シーズン5#12", "NCIS シーズン5", "#12", "初回");
            Db.Add("309", "202612142100", "NCIS シーズン5#13", "NCIS シーズン5", "#13", "次回");
            Db.Add("309", "202612142200", "[字]NCIS シーズン5#12", "NCIS シーズン5", "#12", "再放送〜字幕");
            Db.Add("718", "202612142030", "座頭市#3", "座頭市", "#3", "映画");
            var form = new Form1();
            form.Show();
            return form;
        }

        private static object[] Items(ComboBox comboBox)
        {
            return comboBox.Items.Cast<object>().ToArray();
        }

        [Fact]
        public void MainWindowListsStoredProgrammesAndOpensTheChosenOneInForm5()
        {
            using (var form1 = ShowListed())
            {
                var items = Ui.Find<ListView>(form1, "listView").Items.Cast<ListViewItem>();
                // Rows are sorted by start, so the 718 programme at 20:30 sits between the 309
                // airings. Each row reads start|channel|title|number.
                Assert.Equal(new[] { "12/14 20:00|309|NCIS シーズン5|#12", "12/14 20:30|718|座頭市|#3", "12/14 21:00|309|NCIS シーズン5|#13", "12/14 22:00|309|NCIS シーズン5|#12" },
                    items.Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
                // This id is the 22:00 airing on channel 309.
                Ui.OpenForm5(form1, "309202612142200", form5 =>
                {
                    var title = Ui.Find<ComboBox>(form5, "comboBoxTitle");
                    var onAir = Ui.Find<ComboBox>(form5, "comboBoxOnAir");
                    // The title box holds the raw titles of channel 309 only, and it shows the
                    // activated row's raw title.
                    Assert.Equal(new object[] { "NCIS シーズン5#12", "NCIS シーズン5#13", "[字]NCIS シーズン5#12" }, Items(title));
                    Assert.Equal("[字]NCIS シーズン5#12", title.Text);
                    // Db.Add ends every programme one hour after it starts. On open, both airings
                    // that share the title and "#12" are listed, and the activated 22:00 airing is
                    // the one selected.
                    Assert.Equal(new object[] { "2026年12月14日(月) 20時00分～21時00分", "2026年12月14日(月) 22時00分～23時00分" }, Items(onAir));
                    Assert.Equal(1, onAir.SelectedIndex);
                    Assert.Equal("再放送〜字幕", Ui.Find<TextBox>(form5, "textBoxSummary").Text);
                });
            }
        }

        [Fact]
        public void ChoosingAnotherRawTitleRebuildsTheAiringsAndTheSummaryFollows()
        {
            // Set before any form is created, and restored in finally so later tests see the
            // defaults.
            Settings.Default.IsLargeFont = Settings.Default.IsHighContrast = true;
            try
            {
                using (var form1 = ShowListed())
                {
                    Ui.OpenForm5(form1, "309202612142000", form5 =>
                    {
                        var title = Ui.Find<ComboBox>(form5, "comboBoxTitle");
                        var onAir = Ui.Find<ComboBox>(form5, "comboBoxOnAir");
                        var summary = Ui.Find<TextBox>(form5, "textBoxSummary");
                        Assert.Equal(14.25f, summary.Font.Size);
                        Assert.Equal(Color.Black, summary.BackColor);
                        Assert.Equal(Color.Yellow, summary.ForeColor);
                        Assert.Equal("初回", summary.Text);
                        // Setting SelectedIndex fires the change handler at once, so the airings
                        // and summary can be checked on the next line.
                        title.SelectedIndex = 1;
                        Assert.Equal(new object[] { "2026年12月14日(月) 21時00分～22時00分" }, Items(onAir));
                        Assert.Equal("次回", summary.Text);
                        title.SelectedIndex = 0;
                        Assert.Equal(new object[] { "2026年12月14日(月) 20時00分～21時00分" }, Items(onAir));
                        // Once a raw title is picked, only that raw title's airing remains, unlike
                        // the two airings listed on open.
                        title.SelectedIndex = 2;
                        Assert.Equal(new object[] { "2026年12月14日(月) 22時00分～23時00分" }, Items(onAir));
                        Assert.Equal("再放送〜字幕", summary.Text);
                    });
                }
            }
            finally
            {
                Settings.Default.IsLargeFont = Settings.Default.IsHighContrast = false;
            }
        }

        [Fact]
        public void ReserveWritesTheSelectedAiringAsShiftJisIepgAndCloses()
        {
            // Deleting the file first keeps a file left over from an earlier run from passing the
            // check.
            var tvpi = Path.GetTempPath() + "\\splisti.tvpi";
            File.Delete(tvpi);
            using (var form1 = ShowListed())
            {
                Ui.OpenForm5(form1, "309202612142200", form5 =>
                {
                    // The timer polls every 100 ms and closes a box titled "エラー" if one opens
                    // during the click. Disposing it when the block ends stops the polling.
                    using (Ui.WhenShown<Form>(f => f.Text == "エラー", box => box.Close()))
                    {
                        Ui.Find<Button>(form5, "button1").PerformClick();
                    }
                    Assert.False(form5.Visible);
                });
            }
            // Read as code page 932. The station is "SPTV" plus the channel, and genre and
            // subgenre are the 1 and 2 set by Db.Add. The stored brackets and wave dash appear in
            // their full-width forms. Line endings follow Environment.NewLine.
            Assert.Equal("Content-type: application/x-tv-program-info; charset=shift-jis\r\nversion: 1\r\nstation: SPTV309\r\nyear: 2026\r\nmonth: 12\r\ndate: 14\r\nstart: 22:00\r\nend: 23:00\r\nprogram-title: ［字］NCIS シーズン5#12\r\ngenre: 1\r\nsubgenre: 2\r\n\r\n再放送～字幕\r\n".Replace("\r\n", Environment.NewLine),
                File.ReadAllText(tvpi, Encoding.GetEncoding(932)));
        }
    }
}
