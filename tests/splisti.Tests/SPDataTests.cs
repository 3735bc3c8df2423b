/*
 * Tests SPData against a local listings stub that the ListingsSite fixture starts once for the
 * class, routing web requests through it as a proxy. They cover end-time rewriting, a full fetch
 * through Form1's button, the non-SPList path, and a fetch that fails part-way.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using splisti.Properties;
using SPListUtility;
using Xunit;

namespace splisti.Tests
{
    public class SPDataTests : IClassFixture<ListingsSite>
    {
        [Fact]
        public void OffsetEndTimeEndsEachProgrammeAtTheNextOnItsChannelAndDropsTheLast()
        {
            Db.Fresh();
            // Rows are inserted out of start order and across two channels, so the ordering has to
            // come from the code under test.
            Db.Add("309", "202612142100", "B", "B", "", "");
            Db.Add("718", "202612142000", "X", "X", "", "");
            Db.Add("309", "202612142000", "A", "A", "", "");
            Db.Add("718", "202612142130", "Y", "Y", "", "");
            Db.Add("309", "202612142030", "A", "A", "", "");
            using (var db = Db.Open())
            {
                SPData.OffsetEndTime(db);
            }
            // Each end becomes the next start on the same channel, so 718 at 20:00 ends at 21:30.
            // The last programme on each channel (309 at 21:00, 718 at 21:30) is removed, which
            // leaves three rows out of five.
            Assert.Equal(new[] {
                "309202612142000|" + Db.Ticks("202612142030"),
                "309202612142030|" + Db.Ticks("202612142100"),
                "718202612142000|" + Db.Ticks("202612142130") },
                Db.Rows("SELECT id, end FROM programs ORDER BY id"));
        }

        [Fact]
        public void FetchButtonStoresEachChannelSplitByItsRuleAndListsIt()
        {
            Db.Fresh();
            // The stub serves listings dated today, so the expected ids and times are built from
            // it.
            var day = DateTime.Today.ToString("yyyyMMdd");
            using (var form = new Form1())
            {
                form.Show();
                var button = Ui.Find<Button>(form, "buttonGet");
                button.PerformClick();
                // DoEvents lets the worker's ProgressChanged and RunWorkerCompleted run on this
                // thread. The button turning back on marks completion, with a one-minute cap.
                var deadline = DateTime.Now.AddMinutes(1);
                while (!button.Enabled && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                }
                // The three default channels give a Maximum of 3, and the bar ends full.
                Assert.Equal(3, Ui.Find<ProgressBar>(form, "progressBar").Value);
                Assert.Equal(8, Ui.Find<ListView>(form, "listView").Items.Count);
            }
            // Each end is the next start on the same channel, for example 718 at 06:00 ending at
            // 08:00. The raw titles are split into a title and a number, which is empty when none
            // is given.
            Assert.Equal(new[] {
                "309" + day + "0600|splist|NCIS ネイビー犯罪捜査班 シーズン5|#12|ギブスが\r\n捜査に乗り出す。|" + Db.Ticks(day + "0700"),
                "309" + day + "0700|splist|NCIS ネイビー犯罪捜査班 シーズン5|#13|新たな事件。|" + Db.Ticks(day + "0800"),
                "309" + day + "0800|splist|NCIS ネイビー犯罪捜査班 シーズン5|#12|再放送。\r\n字幕版。|" + Db.Ticks(day + "0900"),
                "718" + day + "0600|splist|座頭市物語|#3|勝新太郎主演。\r\nシリーズ第3作。|" + Db.Ticks(day + "0800"),
                "718" + day + "0800|splist|男はつらいよ寅次郎恋歌||山田洋次監督。|" + Db.Ticks(day + "1000"),
                "718" + day + "1000|splist|座頭市物語|#4|シリーズ第4作。|" + Db.Ticks(day + "1200"),
                "729" + day + "0600|splist|MTV ライブ「ABC」|#3|ライブ映像。|" + Db.Ticks(day + "0700"),
                "729" + day + "0700|splist|MTV ヒッツ|#5|最新ヒット。\r\nランキング。|" + Db.Ticks(day + "0800") },
                Db.Rows("SELECT id, type, title, number, summary, end FROM programs ORDER BY id"));
        }

        [Fact]
        public void WithoutSPListTheCs110ChartIsReadAndTypedEsplist()
        {
            Db.Fresh();
            // Restored in finally so the other tests fetch with the default.
            Settings.Default.IsSPList = false;
            try
            {
                // ReportProgress throws unless WorkerReportsProgress is true, so a worker built
                // for the call needs it set.
                SPData.SetData(new BackgroundWorker { WorkerReportsProgress = true }, "729");
            }
            finally
            {
                Settings.Default.IsSPList = true;
            }
            Assert.Equal(new[] { "esplist|#3", "esplist|#5" }, Db.Rows("SELECT type, number FROM programs ORDER BY id"));
        }

        [Fact]
        public void AChannelTheSiteLacksFailsAfterTheRetriesKeepingTheChannelsBefore()
        {
            Db.Fresh();
            // The stub has no channel 999, so the fetch fails after channel 729 has been stored.
            var ex = Assert.Throws<Exception>(() => SPData.SetData(new BackgroundWorker { WorkerReportsProgress = true }, "729,999"));
            Assert.StartsWith("データの取得に失敗しました", ex.Message);
            // Channel 729 keeps three rows here, while a completed fetch leaves it two, so the
            // step that drops each channel's last programme has not run when the failure is
            // thrown.
            Assert.Equal(new[] { "729|3" }, Db.Rows("SELECT channel, COUNT(*) FROM programs GROUP BY channel"));
        }
    }
}
